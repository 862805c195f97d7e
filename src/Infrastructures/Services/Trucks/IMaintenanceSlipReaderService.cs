/*
 * Declares the reading of maintenance slips into MaintenanceSlipReadResult values: flags from
 * roles, reading a stored media link or uploaded bytes, re-matching or fetching an earlier
 * reading, and attaching a reading to a maintenance record. Every method except GetFlagsAsync
 * takes a MaintenanceAgencyScope, and the writing calls also take the acting user's id and name.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IMaintenanceSlipReaderService
    {
        /// <summary>
        /// Takes role names, not a user id, so the caller must supply the roles itself.
        /// </summary>
        Task<MaintenanceAiFlags> GetFlagsAsync(IReadOnlyCollection<string> roles);

        Task<MaintenanceSlipReadResult> ReadMediaAsync(
            int mediaLinkId,
            MaintenanceAgencyScope scope,
            int userId,
            string userName,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Unlike ReadMediaAsync, an upload also needs the target truck id along with the bytes and
        /// file name.
        /// </summary>
        Task<MaintenanceSlipReadResult> ReadUploadAsync(
            byte[] bytes,
            string fileName,
            int truckId,
            MaintenanceAgencyScope scope,
            int userId,
            string userName,
            CancellationToken cancellationToken = default);

        Task<MaintenanceSlipReadResult> RematchAsync(
            int readingId,
            MaintenanceAgencyScope scope,
            int userId,
            string userName,
            CancellationToken cancellationToken = default);

        Task<MaintenanceSlipReadResult> GetReadingAsync(
            int readingId,
            MaintenanceAgencyScope scope,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// mediaLinkId is nullable, so callers may pass no media link id.
        /// </summary>
        Task<BaseResult> AttachAsync(
            int readingId,
            int maintenanceId,
            int? mediaLinkId,
            MaintenanceAgencyScope scope,
            int userId,
            string userName);
    }
}
