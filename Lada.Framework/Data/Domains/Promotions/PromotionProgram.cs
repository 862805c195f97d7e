using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Chương trình khuyến mãi: the discount (PromotionType, DiscountValue capped by MaxDiscountValue
/// when above 0), when it runs, its budget and usage limits (0 = no limit), and its conditions.
/// Applied automatically or through one of its codes.
/// </summary>
public class PromotionProgram : BaseEntityWithKey<int>
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public PromotionType PromotionType { get; set; }
    public decimal DiscountValue { get; set; }
    public decimal MaxDiscountValue { get; set; }
    public DateTimeOffset StartAt { get; set; }
    public DateTimeOffset EndAt { get; set; }
    public PromotionStatus Status { get; set; }
    public bool AppliesAutomatically { get; set; }
    public bool Stackable { get; set; }
    public int Priority { get; set; }
    public decimal BudgetTotal { get; set; }
    public decimal BudgetPerDay { get; set; }
    public decimal BudgetUsed { get; set; }
    public int UsageLimitTotal { get; set; }
    public int UsageLimitPerCustomer { get; set; }
    public int UsageLimitPerDay { get; set; }
    public int UsageCount { get; set; }

    public virtual ICollection<PromotionCondition> Conditions { get; set; } = new List<PromotionCondition>();
    public virtual ICollection<PromotionCode> Codes { get; set; } = new List<PromotionCode>();
}
