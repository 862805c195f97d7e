/*
 * Holds one row per refill date with date-level fuel totals and nests per-driver, per-truck rows
 * in Details, which repeat the same count, distance, litre and amount fields.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;

public class FuelRefillReportByDateItem
{
  public DateTime RefillDate { get; set; }
  public int TotalRefillCount { get; set; }
  public int TotalDistanceKm { get; set; }
  public decimal TotalActualLiters { get; set; }
  public decimal TotalActualAmount { get; set; }
  public decimal AvgUnitPrice { get; set; }
  public decimal TotalCardAmount { get; set; }
  public decimal TotalCashAmount { get; set; }
  /// <summary>
  /// Starts as an empty list, so it reads as empty rather than null unless a caller assigns null.
  /// </summary>
  public List<FuelRefillReportByDateDetailItem> Details { get; set; } = new();
}

/// <summary>
/// One detail row pairs a single driver with a single truck, so both identities sit on the same
/// row.
/// </summary>
public class FuelRefillReportByDateDetailItem
{
  public int DriverId { get; set; }
  public string DriverUserName { get; set; } = string.Empty;
  public string DriverFullName { get; set; } = string.Empty;
  public int TruckId { get; set; }
  public string TruckPlate { get; set; } = string.Empty;
  public string TruckName { get; set; } = string.Empty;
  public int Status { get; set; }
  public int TotalRefillCount { get; set; }
  public int TotalDistanceKm { get; set; }
  public decimal TotalActualLiters { get; set; }
  public decimal TotalActualAmount { get; set; }
  public decimal AvgUnitPrice { get; set; }
  public decimal TotalCardAmount { get; set; }
  public decimal TotalCashAmount { get; set; }
}
