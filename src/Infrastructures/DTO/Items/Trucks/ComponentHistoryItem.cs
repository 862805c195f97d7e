/*
 * Holds one maintenance entry for a component's history, pairing raw values with read-only display
 * strings. StartTimeStr and ActionTypeStr have no setters and are recomputed from StartTime and
 * ActionType on each read, so only the raw fields need filling.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Row hiển thị 1 TruckMaintenance khớp linh kiện.
    /// </summary>
    public class ComponentHistoryItem : BaseItem<int>
    {
        public int TruckMaintenanceId { get; set; }

        public string? Title { get; set; }

        public DateTimeOffset StartTime { get; set; }

        /// <summary>
        /// Formats in the value's own offset, not converted to local time. The "/" in the pattern
        /// becomes the current culture's date separator, and day and month are padded to two
        /// digits.
        /// </summary>
        public string StartTimeStr => StartTime.ToString("dd/MM/yyyy");

        public int? Odo { get; set; }

        public MaintenanceActionType? ActionType { get; set; }

        /// <summary>
        /// A null ActionType yields an empty string instead of a description, so the UI never
        /// receives null here.
        /// </summary>
        public string ActionTypeStr => ActionType != null ? EnumHelper.GetDescription(ActionType.Value) : string.Empty;

        public decimal? LineCost { get; set; }

        public string? GarageName { get; set; }

        public int UserId { get; set; }

        public bool HasInvoice { get; set; }

        public string? InvoiceUrl { get; set; }
    }
}
