/*
 * Adds a ward, its city and an optional covering agency to the shared per-status order counts and
 * revenue.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;

public class OrderRevenueByWardItem : OrderRevenueStatusAmounts
{
  public int WardId { get; set; }
  public string? WardName { get; set; }
  public string? CityName { get; set; }
  public int? CoverageAgencyId { get; set; }
  public string? CoverageAgencyName { get; set; }
}
