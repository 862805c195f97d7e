/*
 * Carries one agency's order count, held as a long, and its total revenue.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

public class AgencyRevenueStatisticsItem
{
  public int AgencyId { get; set; }
  public long OrderCount { get; set; }
  public decimal TotalRevenue { get; set; }
}
