using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái một lượt đọc phiếu bảo dưỡng.
/// </summary>
public enum SlipReadingStatus
{
    [Description("Đang đọc")]
    Pending = 0,
    [Description("Đọc xong")]
    Ok = 1,
    [Description("Bị từ chối")]
    Rejected = 2,
    [Description("Lỗi")]
    Error = 3
}
