using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Kết quả một lần áp dụng khuyến mãi. Success (Applied) is 1: the cashback job counts applied uses by that number.
/// </summary>
public enum PromotionUsageStatus
{
    [Description("Đã áp dụng")] Success = 1,
    Applied = Success,
    [Description("Đã hoàn lại")] Reversed = 2,
}
