/*
 * Carries fuel refill totals for one truck; the same type is the nested per-truck row in
 * FuelRefillReportByDriverItem.TruckDetails.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;

public class FuelRefillReportByTruckItem
{
  public int TruckId { get; set; }
  public string TruckPlate { get; set; } = string.Empty;
  public string TruckName { get; set; } = string.Empty;
  public int TotalRefillCount { get; set; }
  public int TotalDistanceKm { get; set; }
  public decimal TotalActualLiters { get; set; }
  public decimal TotalActualAmount { get; set; }
  /// <summary>
  /// Stored as given; nothing here derives it from the liters and amount fields.
  /// </summary>
  public decimal AvgUnitPrice { get; set; }
  public decimal TotalCardAmount { get; set; }
  public decimal TotalCashAmount { get; set; }
}
