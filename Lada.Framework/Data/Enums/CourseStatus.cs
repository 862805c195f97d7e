using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái khoá học.
/// </summary>
public enum CourseStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đang mở")]
    Activated = 1,
    [Description("Đã đóng")]
    Deactivated = 2
}
