/*
 * Declares finding notification recipients for an agency and current driver, and sending a
 * maintenance alert notice.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckMaintenanceNotifier
    {
        Task<List<int>> ResolveRecipientsAsync(int agencyId, int currentDriverId);

        /// <summary>
        /// Returns an int rather than a result object.
        /// </summary>
        Task<int> NotifyAsync(MaintenanceAlertNotice notice);
    }
}
