/*
 * States of a monthly payroll sheet as it moves toward payment.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Trạng thái bảng lương tháng.
/// </summary>
public enum PayrollStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Chờ nhân viên xác nhận")]
    PendingConfirmation = 1,
    [Description("Đã xác nhận")]
    Confirmed = 2,
    [Description("Nhân viên từ chối")]
    Rejected = 3,
    [Description("Đã chi trả")]
    Paid = 4,
    /// <summary>
    /// NOT_ISSUED is an alias of Draft, 0, so both names mean the same default state.
    /// </summary>
    [Description("Chưa phát hành")]
    NOT_ISSUED = Draft
}
