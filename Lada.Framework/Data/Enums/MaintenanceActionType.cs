using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Việc làm với phụ tùng trên một dòng bảo dưỡng.
/// </summary>
public enum MaintenanceActionType
{
    [Description("Thay mới")]
    Replace = 1,
    [Description("Đảo vị trí")]
    Rotate = 2,
    [Description("Sửa chữa")]
    Repair = 3,
    [Description("Kiểm tra")]
    Inspect = 4,
    [Description("Lắp mới")]
    Install = 5,
    [Description("Thay mới")]
    ComponentAction = Replace
}
