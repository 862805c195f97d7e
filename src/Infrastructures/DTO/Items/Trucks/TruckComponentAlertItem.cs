/*
 * Carries one alert for one tracked component on one truck: the alert level, when it fired,
 * snapshot usage figures, and notification and resolution timestamps. Every Str and Is property is
 * computed from its source field on each read, so only the raw values need setting.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Row cho Inbox Đội trưởng — 1 alert event với thông tin cần thiết hiển thị UI.
    /// </summary>
    public class TruckComponentAlertItem : BaseItem<int>
    {
        public int TruckComponentId { get; set; }

        public int TruckId { get; set; }

        public string? LicensePlate { get; set; }

        public int AgencyId { get; set; }

        public string? ComponentTypeName { get; set; }

        public ComponentPosition Position { get; set; }

        public string PositionStr => EnumHelper.GetDescription(Position);

        public ComponentAlertLevel Level { get; set; }

        public string LevelStr => EnumHelper.GetDescription(Level);

        public DateTimeOffset TriggeredDate { get; set; }

        public string TriggeredDateStr => TriggeredDate.ToString("dd/MM/yyyy");

        // Snapshot guard thresholds
        public int? SnapshotKmUsed { get; set; }

        /// <summary>
        /// Nullable like SnapshotKmUsed, so either figure may be absent.
        /// </summary>
        public int? SnapshotDaysUsed { get; set; }

        // Notified
        public DateTimeOffset? NotifiedAt { get; set; }

        /// <summary>
        /// True exactly when NotifiedAt has a value; setting NotifiedAt back to null clears it.
        /// </summary>
        public bool IsNotified => NotifiedAt.HasValue;

        // Resolved
        public DateTimeOffset? ResolvedAt { get; set; }

        /// <summary>
        /// Independent of IsNotified, so an alert can count as resolved without ever having been
        /// notified.
        /// </summary>
        public bool IsResolved => ResolvedAt.HasValue;
    }
}
