using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// The four groups the revenue reports fold order statuses into; the descriptions are the column titles.
/// </summary>
public enum OrderStatusGroup
{
    [Description("Mới")] New = 0,
    [Description("Đang xử lý")] InProgress = 1,
    [Description("Hoàn thành")] Done = 2,
    [Description("Đã hủy")] Cancelled = 3,
}
