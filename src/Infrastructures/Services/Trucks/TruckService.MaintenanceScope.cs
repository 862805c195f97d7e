/*
 * Checks whether a maintenance record exists and falls within an agency scope, answering false for
 * a null scope, a scope that sees nothing, or an id of zero or below.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public partial class TruckService : ITruckService
{
    public async Task<bool> MaintenanceInScopeAsync(int maintenanceId, MaintenanceAgencyScope? scope)
    {
        if (scope == null || scope.SeesNothing || maintenanceId <= 0)
            return false;

        // An unrestricted scope only needs the id to exist, so the truck join is skipped.
        if (scope.IsUnrestricted)
            return await _truckMaintenanceRepository.Query()
                .AnyAsync(x => x.Id == maintenanceId);

        // The inner join drops any maintenance whose TruckId matches no truck, so the record
        // counts only when its truck's AgencyId is in the scope's AgencyIds.
        return await _truckMaintenanceRepository.Query()
            .Join(
                _truckRepository.Query(),
                maintenance => maintenance.TruckId,
                truck => truck.Id,
                (maintenance, truck) => new { maintenance, truck })
            .Where(x => x.maintenance.Id == maintenanceId && scope.AgencyIds.Contains(x.truck.AgencyId))
            .Select(x => x.maintenance.Id)
            .AnyAsync();
    }
}
