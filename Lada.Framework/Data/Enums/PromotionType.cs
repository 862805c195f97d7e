using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Loại khuyến mãi. Percent, Fixed and FreeShip are aliases of the longer names; the cashback bonus is 4 (PromotionCashbackJob).
/// </summary>
public enum PromotionType
{
    [Description("Giảm theo %")] PercentageDiscount = 1,
    Percent = PercentageDiscount,
    [Description("Giảm số tiền cố định")] FixedDiscount = 2,
    Fixed = FixedDiscount,
    [Description("Miễn phí vận chuyển")] FreeShipping = 3,
    FreeShip = FreeShipping,
    [Description("Thưởng hoàn tiền theo số đơn")] CashbackPromotionBonus = 4,
}
