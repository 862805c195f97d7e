/*
 * Carries one user's hand-entered attendance; check-in and check-out times and odometer readings
 * are each optional, so either side may be missing.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class ManualAttendanceModel
{
    public Guid? Id { get; set; }
    public int UserId { get; set; }
    public DateTimeOffset? CheckInTime { get; set; }
    public DateTimeOffset? CheckOutTime { get; set; }
    public int? CheckInOdo { get; set; }
    public int? CheckOutOdo { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}
