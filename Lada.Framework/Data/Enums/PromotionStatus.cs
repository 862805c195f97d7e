using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái chương trình khuyến mãi. Active is 2 and Ended 4: the cashback job selects programs by those numbers.
/// </summary>
public enum PromotionStatus
{
    [Description("Nháp")] Draft = 1,
    [Description("Đang chạy")] Active = 2,
    [Description("Tạm dừng")] Inactive = 3,
    [Description("Đã kết thúc")] Ended = 4,
    [Description("Hết hạn")] Expired = 5,
}
