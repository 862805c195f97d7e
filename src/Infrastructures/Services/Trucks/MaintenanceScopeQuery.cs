using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Looks up maintenance rows restricted to the caller's agency scope. A row passes when its truck's own
/// agency is in the scope's set; an unrestricted scope passes every row.
/// </summary>
public static class MaintenanceScopeQuery
{
    /// <summary>
    /// Reads a maintenance row together with its truck's agency and license plate in one query, or null when
    /// the scope sees nothing, the id is not positive, or the row lies outside the scope.
    /// </summary>
    public static async Task<MaintenanceInScopeRow?> FindAsync(IRepository<TruckMaintenance> maintenanceRepository, IRepository<Truck> truckRepository, int maintenanceId, MaintenanceAgencyScope scope, CancellationToken cancellationToken = default)
    {
        // Nothing is queried for a missing or empty scope or an id that can never exist, so these
        // cases never reach the database.
        if (scope == null || scope.SeesNothing || maintenanceId <= 0)
        {
            return null;
        }
        // The join on TruckId means a maintenance row whose truck does not exist is never
        // returned, even for an unrestricted scope.
        var query = maintenanceRepository.Query().Join(truckRepository.Query(), maintenance => maintenance.TruckId, truck => truck.Id, (maintenance, truck) => new { maintenance, truck }).Where(link => link.maintenance.Id == maintenanceId).Select(link => new MaintenanceInScopeRow
        {
            Maintenance = link.maintenance,
            AgencyId = link.truck.AgencyId,
            TruckLicensePlate = link.truck.LicensePlate
        });
        // An unrestricted scope adds no agency filter; otherwise the agency test is part of the
        // same query, so an out-of-scope row comes back as null exactly like a missing one.
        if (!scope.IsUnrestricted)
        {
            query = query.Where(x => scope.AgencyIds.Contains(x.AgencyId));
        }
        return await query.FirstOrDefaultAsync(cancellationToken);
    }
}
