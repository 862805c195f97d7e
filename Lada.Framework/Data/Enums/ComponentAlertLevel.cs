using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Mức cảnh báo của phụ tùng.
/// </summary>
public enum ComponentAlertLevel
{
    [Description("Chưa xác định")]
    Unknown = 0,
    [Description("Bình thường")]
    Ok = 1,
    [Description("Sắp đến hạn")]
    DueSoon = 2,
    [Description("Quá hạn")]
    Overdue = 3,
    [Description("Odo chưa cập nhật")]
    StaleOdo = 4
}
