using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Phép so sánh của điều kiện khuyến mãi.
/// </summary>
public enum PromotionConditionOperator
{
    Equal = 1,
    NotEqual = 2,
    GreaterThan = 3,
    GreaterThanOrEqual = 4,
    LessThan = 5,
    LessThanOrEqual = 6,
    In = 7,
}
