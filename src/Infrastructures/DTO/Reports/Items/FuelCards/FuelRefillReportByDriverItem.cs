/*
 * Holds fuel refill totals for one driver, with per-truck rows in TruckDetails that carry the same
 * set of total fields as the parent.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;

public class FuelRefillReportByDriverItem
{
  public int DriverId { get; set; }
  public string DriverUserName { get; set; } = string.Empty;
  public string DriverFullName { get; set; } = string.Empty;
  public int TotalRefillCount { get; set; }
  public int TotalDistanceKm { get; set; }
  public decimal TotalActualLiters { get; set; }
  public decimal TotalActualAmount { get; set; }
  public decimal AvgUnitPrice { get; set; }
  public decimal TotalCardAmount { get; set; }
  public decimal TotalCashAmount { get; set; }
  public List<FuelRefillReportByTruckItem> TruckDetails { get; set; } = new();
}
