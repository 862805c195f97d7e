/*
 * Check-in/out outcome: the attendance item, the action time, an IsCheckIn flag and an action type
 * string.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

public class CheckInOutResult : BaseResult
{
    public AttendanceItem? Item { get; set; }
    public DateTimeOffset ActionTime { get; set; }
    public bool IsCheckIn { get; set; }
    public string ActionType { get; set; } = string.Empty;
}
