/*
 * Declares asynchronous reading of whether maintenance notifications are on and of the maintenance
 * thresholds.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckMaintenanceSettings
    {
        Task<bool> IsNotificationEnabledAsync();

        Task<TruckMaintenanceThresholds> GetThresholdsAsync();
    }
}
