using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái một lần vi phạm nộp tiền trễ (UserCashViolation.Status).
/// </summary>
public enum ViolationStatus
{
    [Description("Đang mở")] Open = 0,
    [Description("Chờ xử lý")] Pending = 1,
    [Description("Đã phạt")] Penalized = 2,
    [Description("Được miễn")] Excused = 3,
    [Description("Được ân xá")] Pardoned = 4,
    [Description("Đã huỷ")] Canceled = 5,
}
