/*
 * Adds a manager and a member count to the shared per-status order counts and revenue.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueByTeamItem : OrderRevenueStatusAmounts
{
  public int ManagerId { get; set; }
  public string? ManagerName { get; set; }
  public int MemberCount { get; set; }
}
