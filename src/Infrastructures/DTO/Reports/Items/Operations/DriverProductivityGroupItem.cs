/*
 * Summarises one driver's pickup and delivery counts, with per-day rows in DailyDetails that
 * repeat the driver identity and add the activity date.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

public class DriverProductivityGroupItem
{
  public int DriverId { get; set; }
  public string DriverUserName { get; set; } = string.Empty;
  public string DriverFullName { get; set; } = string.Empty;
  public int PickupCount { get; set; }
  public int DeliveryCount { get; set; }
  public int TotalCount { get; set; }
  public List<DriverProductivityReportByDateItem> DailyDetails { get; set; } = new();
}
