using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Mã khuyến mãi của một chương trình, optionally reserved for one customer. UsageLimit 0 means
/// no limit; the code turns Used once UsageCount reaches it.
/// </summary>
public class PromotionCode : BaseEntityWithKey<int>
{
    public int PromotionProgramId { get; set; }
    public virtual PromotionProgram? PromotionProgram { get; set; }
    public string Code { get; set; } = "";
    public int? AssignedCustomerId { get; set; }
    public int UsageLimit { get; set; }
    public int UsageCount { get; set; }
    public DateTimeOffset? StartAt { get; set; }
    public DateTimeOffset? EndAt { get; set; }
    public PromotionCodeStatus Status { get; set; }
}
