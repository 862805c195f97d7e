/*
 * Leave request row with a manager step and an HR step, each holding its actor's id and name, a
 * note and the time of action. The request keeps its dates, its day count, its reason and an
 * attachment link.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Đơn nghỉ phép kèm tên người duyệt.
/// </summary>
public class LeaveRequestItem
{
    /// <summary>
    /// Id and LeaveTypeId are Guids, while UserId is an int.
    /// </summary>
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserFullName { get; set; }
    public Guid LeaveTypeId { get; set; }
    public string? LeaveTypeName { get; set; }
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    /// <summary>
    /// A decimal, so fractional day counts fit.
    /// </summary>
    public decimal TotalDays { get; set; }
    public string? Reason { get; set; }
    public string? AttachmentUrl { get; set; }
    public LeaveRequestStatus Status { get; set; }
    public string? StatusStr { get; set; }
    public int? ManagerId { get; set; }
    public string? ManagerName { get; set; }
    public string? ManagerNote { get; set; }
    public DateTimeOffset? ManagerActionAt { get; set; }
    public int? HrApproverUserId { get; set; }
    public string? HrApproverName { get; set; }
    public string? HrNote { get; set; }
    public DateTimeOffset? HrActionAt { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
}
