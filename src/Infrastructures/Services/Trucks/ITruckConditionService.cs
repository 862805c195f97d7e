/*
 * Declares a fleet condition search, a truck profile, a component history, and a condition view
 * for a driver.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckConditionService
    {
        Task<SmartTableResult<TruckConditionItem>> SearchFleet(SmartTableParam param, MaintenanceAgencyScope scope);

        Task<TruckProfileItem?> GetTruckProfile(int truckId, MaintenanceAgencyScope scope);

        Task<List<ComponentHistoryItem>> GetComponentHistory(int componentId, MaintenanceAgencyScope scope);

        /// <summary>
        /// Unlike the other three methods, this takes a driver's user id and no
        /// MaintenanceAgencyScope; like GetTruckProfile, it returns a nullable profile.
        /// </summary>
        Task<TruckProfileItem?> GetConditionForDriver(int driverUserId);
    }
}
