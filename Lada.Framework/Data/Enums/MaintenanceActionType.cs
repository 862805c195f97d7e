using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Việc làm với phụ tùng trên một dòng bảo dưỡng.
/// </summary>
public enum MaintenanceActionType
{
    [Description("Kiểm tra")]
    Inspect = 1,
    [Description("Thay mới")]
    Replace = 2,
    [Description("Lắp mới")]
    Install = 3,
    [Description("Sửa chữa")]
    Repair = 4,
    [Description("Đảo vị trí")]
    Rotate = 5
}
