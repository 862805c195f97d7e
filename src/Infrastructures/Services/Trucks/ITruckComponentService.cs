/*
 * Declares truck component operations, each taking a MaintenanceAgencyScope: table search, listing
 * per truck, lookup, create-or-update, setting up components for a truck, delete, and a scope
 * check for a truck.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckComponentService
    {
        Task<SmartTableResult<TruckComponentItem>> Search(SmartTableParam param, MaintenanceAgencyScope scope);

        /// <summary>
        /// onlyActive defaults to true, so callers must pass false explicitly to change it.
        /// </summary>
        Task<List<TruckComponentItem>> GetByTruck(int truckId, MaintenanceAgencyScope scope, bool onlyActive = true);

        Task<TruckComponentItem?> GetById(int id, MaintenanceAgencyScope scope);

        Task<BaseResult> CreateOrUpdate(TruckComponentModel param, MaintenanceAgencyScope scope);

        /// <summary>
        /// InitForTruck takes its own TruckComponentInitModel rather than the per-component model.
        /// </summary>
        Task<BaseResult> InitForTruck(TruckComponentInitModel param, MaintenanceAgencyScope scope);

        Task<BaseResult> Delete(int id, MaintenanceAgencyScope scope, int userId, string userName);

        /// <summary>
        /// Returns a plain bool, so a caller can test a truck before calling the other methods.
        /// </summary>
        Task<bool> IsTruckInScope(int truckId, MaintenanceAgencyScope scope);
    }
}
