using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Promotions;

/// <summary>
/// Điều kiện áp dụng của chương trình khuyến mãi: ConditionType compared by Operator with the
/// value(s) in ValueJson.
/// </summary>
public class PromotionCondition : BaseEntityWithKey<int>
{
    public int PromotionProgramId { get; set; }
    public virtual PromotionProgram? PromotionProgram { get; set; }
    public PromotionConditionType ConditionType { get; set; }
    public PromotionConditionOperator Operator { get; set; }
    public string? ValueJson { get; set; }
    public string? Description { get; set; }
}
