/*
 * Carries one user's leave balance for a leave type and year as whole days allocated and carried
 * over, with the updating user's ID and name.
 */
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class LeaveBalanceAdjustModel
{
    public Guid? Id { get; set; }
    public int UserId { get; set; }
    public Guid LeaveTypeId { get; set; }
    public int Year { get; set; }
    public int TotalAllocatedDays { get; set; }
    public int CarriedOverDays { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
