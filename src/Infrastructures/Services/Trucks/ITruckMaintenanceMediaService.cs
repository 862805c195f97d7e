/*
 * Declares listing, uploading and deleting media attached to a truck maintenance record, each call
 * taking a MaintenanceAgencyScope.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckMaintenanceMediaService
    {
        Task<List<TruckMaintenanceMediaItem>> GetByMaintenance(int maintenanceId, MaintenanceAgencyScope scope);

        /// <summary>
        /// Upload takes several form files in one call with one media type for all of them, and
        /// returns a single BaseResult for the batch.
        /// </summary>
        Task<BaseResult> Upload(
            int maintenanceId,
            List<IFormFile> files,
            TruckMaintenanceMediaType mediaType,
            MaintenanceAgencyScope scope,
            int userId,
            string userName);

        Task<BaseResult> Delete(int id, MaintenanceAgencyScope scope, int userId, string userName);
    }
}
