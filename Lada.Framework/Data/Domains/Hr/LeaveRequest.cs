/*
 * Records one leave application of a given LeaveType from FromDate to ToDate. It holds a manager
 * step and an HR step, each with its own note and action time, and Status holds the overall state.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Đơn nghỉ phép.
/// </summary>
public class LeaveRequest : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public Guid LeaveTypeId { get; set; }
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    /// <summary>
    /// TotalDays is a stored decimal, not derived from the dates here, so it can hold fractions
    /// such as half days.
    /// </summary>
    public decimal TotalDays { get; set; }
    public string? Reason { get; set; }
    public string? AttachmentUrl { get; set; }
    public LeaveRequestStatus Status { get; set; }
    public int? ManagerId { get; set; }
    public virtual User? User { get; set; }
    public virtual LeaveType? LeaveType { get; set; }
    public string? ManagerNote { get; set; }
    public DateTimeOffset? ManagerActionAt { get; set; }
    public int? HrApproverUserId { get; set; }
    public string? HrNote { get; set; }
    public DateTimeOffset? HrActionAt { get; set; }
}
