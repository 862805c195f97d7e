using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Đại lượng mà một điều kiện khuyến mãi xét.
/// </summary>
public enum PromotionConditionType
{
    OrderValue = 1,
    Weight = 2,
    GoodsCategory = 3,
    Province = 4,
    CustomerType = 5,
}
