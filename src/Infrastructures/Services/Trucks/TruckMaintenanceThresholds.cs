namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Thresholds used to raise maintenance alerts.
/// </summary>
public class TruckMaintenanceThresholds
{
    /// <summary>
    /// Values from settings are always positive; for example, with defaults an alert is raised 1000
    /// km or 15 days before due, and a reading older than 30 days counts as stale.
    /// </summary>
    public int WarnBeforeKm { get; set; }

    public int WarnBeforeDays { get; set; }

    public int StaleOdoDays { get; set; }
}
