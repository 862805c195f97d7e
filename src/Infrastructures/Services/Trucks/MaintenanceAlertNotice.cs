using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Data of one maintenance alert for a truck component.
/// </summary>
public class MaintenanceAlertNotice
{
    /// <summary>
    /// Fields of one alert; zero or negative AgencyId or CurrentDriverId means no such recipient,
    /// and null text fields are sent as empty strings.
    /// </summary>
    public int TruckId { get; set; }

    public string? LicensePlate { get; set; }

    public int AgencyId { get; set; }

    public int CurrentDriverId { get; set; }

    public string? ComponentName { get; set; }

    public ComponentAlertLevel Level { get; set; }

    public string? RemainingText { get; set; }
}
