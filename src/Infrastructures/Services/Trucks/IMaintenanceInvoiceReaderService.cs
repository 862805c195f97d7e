/*
 * Declares reading a maintenance invoice into a MaintenanceInvoiceReadResult, either from a stored
 * media link with an agency scope or from raw bytes.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IMaintenanceInvoiceReaderService
    {
        Task<MaintenanceInvoiceReadResult> ReadAsync(
            int mediaLinkId,
            MaintenanceAgencyScope scope,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// The bytes path takes no scope, only a file name and an optional truck license plate;
        /// both methods default their cancellation token to none.
        /// </summary>
        Task<MaintenanceInvoiceReadResult> ReadBytesAsync(
            byte[] bytes,
            string fileName,
            string? truckLicensePlate,
            CancellationToken cancellationToken = default);
    }
}
