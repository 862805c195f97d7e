/*
 * Flags an attendance overlap, giving the clashing check-in and check-out times and a message that
 * is empty by default.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

public class AttendanceOverlapResult
{
    public bool HasOverlap { get; set; }
    public DateTimeOffset? OverlapCheckInTime { get; set; }
    public DateTimeOffset? OverlapCheckOutTime { get; set; }
    public string Message { get; set; } = "";
}
