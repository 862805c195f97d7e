using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Handling state of an error report. A new report is created as Pending, which is the "New" list.</summary>
public enum ErrorReportStatus
{
    [Description("Mới")]
    New = 0,
    [Description("Mới")]
    Pending = New,
    [Description("Đang xử lý")]
    InProgress = 1,
    [Description("Đã xử lý")]
    Resolved = 2,
    [Description("Đã đóng")]
    Closed = 3,
}
