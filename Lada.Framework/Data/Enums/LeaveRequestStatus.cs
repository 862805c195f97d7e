/*
 * States of a leave request as it passes from the manager to HR.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái đơn nghỉ phép.
/// </summary>
public enum LeaveRequestStatus
{
    [Description("Chờ quản lý duyệt")]
    Pending = 0,
    [Description("Quản lý đã duyệt")]
    ManagerApproved = 1,
    [Description("Quản lý từ chối")]
    ManagerRejected = 2,
    [Description("Nhân sự đã duyệt")]
    HrApproved = 3,
    [Description("Nhân sự từ chối")]
    HrRejected = 4,
    [Description("Đã huỷ")]
    Cancelled = 5,
    /// <summary>
    /// Approved is an alias of HrApproved, 3, so an approved request is one that HR approved.
    /// </summary>
    [Description("Nhân sự đã duyệt")]
    Approved = HrApproved
}
