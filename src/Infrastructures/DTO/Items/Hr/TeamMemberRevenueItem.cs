namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Doanh thu trong tháng của một thành viên nhóm kinh doanh.
/// </summary>
public class TeamMemberRevenueItem
{
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public decimal Revenue { get; set; }
}
