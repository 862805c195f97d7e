namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Số kíp làm thêm của một nhân viên trong một ngày.
/// </summary>
public class AttendanceDetailItem
{
    public DateTime Day { get; set; }
    public decimal Hours { get; set; }
}
