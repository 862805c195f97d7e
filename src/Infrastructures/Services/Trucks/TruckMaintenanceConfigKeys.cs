/*
 * Holds the configuration key strings for maintenance notifications, warning distance and days,
 * and the stale odometer days setting, all under the TruckMaintenance prefix.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public static class TruckMaintenanceConfigKeys
    {
        /// <summary>
        /// These are const strings, so their values are compiled into every caller that references
        /// them.
        /// </summary>
        public const string NotificationEnabled = "TruckMaintenance.NotificationEnabled";
        public const string WarnBeforeKm = "TruckMaintenance.WarnBeforeKm";
        public const string WarnBeforeDays = "TruckMaintenance.WarnBeforeDays";
        public const string StaleOdoDays = "TruckMaintenance.StaleOdoDays";
    }
}
