/*
 * Declares resolving a user id into the MaintenanceAgencyScope that many truck service methods
 * here take as a parameter.
 */
using Lada.Framework.Data.Domains.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{

    public interface IMaintenanceAgencyScopeResolver
    {
        Task<MaintenanceAgencyScope> ResolveAsync(int userId);
    }
}
