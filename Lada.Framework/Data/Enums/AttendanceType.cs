using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Cách tạo bản chấm công.
/// </summary>
public enum AttendanceType
{
    [Description("Chấm công trên ứng dụng")]
    Normal = 1,
    [Description("Chấm công thủ công")]
    Manual = 2,
    [Description("Nhập từ máy chấm công")]
    Import = 3
}
