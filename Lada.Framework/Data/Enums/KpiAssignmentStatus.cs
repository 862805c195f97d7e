using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái một chỉ tiêu đã giao.
/// </summary>
public enum KpiAssignmentStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đã giao")]
    Assigned = 1,
    [Description("Đã chốt chỉ tiêu")]
    Finalized = 2,
    [Description("Đã chốt kết quả")]
    Closed = 3,
    [Description("Đã huỷ")]
    Rejected = 4,
    [Description("Đã chốt kết quả")]
    Actual = Closed
}
