namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Tổng hợp chấm công tháng của một nhân viên (cột của sp_GetAttendanceSummaryByMonth).
/// </summary>
public class AttendanceSummaryItem
{
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public int TotalDays { get; set; }
    public decimal TotalHours { get; set; }
    public decimal TotalOvertimeKips { get; set; }
}
