/*
 * Pricing methods for a price-table row, numbered 0 to 9.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Cách tính một dòng bảng giá.</summary>
public enum PriceType
{
    /// <summary>
    /// PriceDefault is 0 and is the value of an unset field.
    /// </summary>
    [Description("Mặc định")]
    PriceDefault = 0,
    [Description("Theo khối lượng")]
    ByWeight = 1,
    [Description("Giá cố định")]
    FixPrice = 2,
    [Description("Giá bước")]
    StepPrice = 3,
    [Description("Giá bước theo khoảng")]
    RangeStepPrice = 4,
    [Description("Theo số lượng")]
    Quantity = 5,
    [Description("Theo số tiền")]
    Amount = 6,
    [Description("Lấy hàng")]
    Pickup = 7,
    /// <summary>
    /// NoiHat keeps its name as it stands; its value is 8.
    /// </summary>
    [Description("Nội thành")]
    NoiHat = 8,
    [Description("Đơn nội bộ")]
    InternalOrder = 9
}
