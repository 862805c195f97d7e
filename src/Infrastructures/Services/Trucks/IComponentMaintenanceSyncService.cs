/*
 * Declares syncing component data with a truck maintenance record, and recalculating a component's
 * installation.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IComponentMaintenanceSyncService
    {
        /// <summary>
        /// Takes the maintenance entity, its new rotate links and the ids of touched components,
        /// plus the acting user's id and name.
        /// </summary>
        Task<BaseResult> SyncAsync(
            TruckMaintenance maintenance,
            List<TruckMaintLink> newRotateLinks,
            IEnumerable<int> touchedComponentIds,
            int userId,
            string userName);

        /// <summary>
        /// Returns a plain Task, so no result object comes back to the caller.
        /// </summary>
        Task RecalculateInstallationAsync(int componentId, int expectedTruckId, int userId, string userName);
    }
}
