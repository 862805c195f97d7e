using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Tình trạng vận hành của xe tải.
/// </summary>
public enum OperatingStatus
{
    [Description("Sẵn sàng")]
    Available = 0,
    [Description("Đang chạy")]
    Working = 1,
    [Description("Đang rảnh")]
    Free = 2,
    [Description("Đang hỏng")]
    Down = 3,
    [Description("Ngừng hoạt động")]
    Disabled = 4,
    [Description("Đã thanh lý")]
    Retired = 5
}
