/*
 * Mirrors the by-driver report with the roles swapped: a truck row holds refill totals and nests
 * per-driver rows in DriverDetails.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;
public class FuelRefillReportByTruckSummaryItem
{
  public int TruckId { get; set; }
  public string TruckPlate { get; set; } = string.Empty;
  public string TruckName { get; set; } = string.Empty;
  public int TotalRefillCount { get; set; }
  public int TotalDistanceKm { get; set; }
  public decimal TotalActualLiters { get; set; }
  public decimal TotalActualAmount { get; set; }
  public decimal AvgUnitPrice { get; set; }
  public decimal TotalCardAmount { get; set; }
  public decimal TotalCashAmount { get; set; }
  /// <summary>
  /// Initialized to an empty list, so driver rows can be added without a null check.
  /// </summary>
  public List<FuelRefillReportByTruckDriverDetailItem> DriverDetails { get; set; } = new();
}

/// <summary>
/// Has the same total fields as FuelRefillReportByDriverItem but no nested list, so the truck
/// summary stops at one level of detail.
/// </summary>
public class FuelRefillReportByTruckDriverDetailItem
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
}
