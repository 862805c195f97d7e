/*
 * Two leave inputs: a new request naming a leave type, a date range, a reason and an optional
 * attachment link; and an approval input that identifies a request by Guid with an optional note.
 */
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class CreateLeaveRequestModel
{
    public Guid LeaveTypeId { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? AttachmentUrl { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class LeaveApprovalModel
{
    public Guid Id { get; set; }
    public string? Note { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
