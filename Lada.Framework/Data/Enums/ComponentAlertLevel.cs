using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Mức cảnh báo của phụ tùng; không có mức (null) là bình thường.
/// </summary>
public enum ComponentAlertLevel
{
    [Description("Sắp đến hạn")]
    DueSoon = 1,
    [Description("Quá hạn")]
    Overdue = 2,
    [Description("ODO xe chưa cập nhật")]
    StaleOdo = 3,
    [Description("ODO xe chưa cập nhật")]
    Unknown = StaleOdo
}
