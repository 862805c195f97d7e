/*
 * Declares truck activity operations: lookup by a set of ids, create-or-update, delete, check-in,
 * check-out, fuel refill, and finding available trucks or the truck tied to a user.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckActivityService
    {
        #region Activity CRUD

        Task<TruckActivityResult> GetByIds(KeyModels<int> param);
        Task<TruckActivityResult> CreateOrUpdate(TruckActivityModel param);
        /// <summary>
        /// Delete takes a TruckModel, not an activity model or an id.
        /// </summary>
        Task<BaseResult> Delete(TruckModel param);
        /// <summary>
        /// Check-in and check-out share the TruckCheckInOutModel input and both return a
        /// TruckActivityResult.
        /// </summary>
        Task<TruckActivityResult> CheckInTruck(TruckCheckInOutModel model);
        Task<TruckActivityResult> CheckOutTruck(TruckCheckInOutModel model);
        Task<TruckActivityResult> FuelRefillTruck(TruckFuelRefillModel model);
        /// <summary>
        /// These two return a TruckResult, selected by agency id or by user id.
        /// </summary>
        Task<TruckResult> GetAvailableTrucks(int agencyId);
        Task<TruckResult> GetCurrentUserTruck(int userId);

        #endregion
    }
}
