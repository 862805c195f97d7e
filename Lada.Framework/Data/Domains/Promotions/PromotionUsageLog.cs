using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Một lần áp dụng khuyến mãi cho đơn: the fee before and after and the discount.
/// </summary>
public class PromotionUsageLog : BaseEntityWithKey<int>
{
    public int PromotionProgramId { get; set; }
    public virtual PromotionProgram? PromotionProgram { get; set; }
    public int? PromotionCodeId { get; set; }
    public string? AppliedCode { get; set; }
    public int OrderId { get; set; }
    public int CustomerId { get; set; }
    public decimal OriginalFee { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal FinalFee { get; set; }
    public PromotionUsageStatus UsageStatus { get; set; }
}
