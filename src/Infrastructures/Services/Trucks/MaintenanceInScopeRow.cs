using Lada.Framework.Data.Domains.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// A maintenance row with its truck's agency and license plate, as MaintenanceScopeQuery reads it.
/// </summary>
public class MaintenanceInScopeRow
{
    public TruckMaintenance Maintenance { get; set; }
    public int AgencyId { get; set; }
    public string? TruckLicensePlate { get; set; }
}
