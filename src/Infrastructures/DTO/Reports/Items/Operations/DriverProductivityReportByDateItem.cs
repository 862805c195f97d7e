/*
 * Carries one driver's pickup and delivery counts for one activity date plus a FromDate to ToDate
 * range.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

public class DriverProductivityReportByDateItem
{
  public int DriverId { get; set; }
  public string DriverUserName { get; set; } = string.Empty;
  public string DriverFullName { get; set; } = string.Empty;
  public DateTime ActivityDate { get; set; }
  /// <summary>
  /// Inside this class the name DayOfWeek resolves to this string, so code here must write
  /// System.DayOfWeek to reach the enum.
  /// </summary>
  public string DayOfWeek { get; set; } = string.Empty;
  public int PickupCount { get; set; }
  public int DeliveryCount { get; set; }
  public int TotalCount { get; set; }
  public DateTimeOffset FromDate { get; set; }
  public DateTimeOffset ToDate { get; set; }
}
