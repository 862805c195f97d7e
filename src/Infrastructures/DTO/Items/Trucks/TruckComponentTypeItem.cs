/*
 * A catalog entry for a component type, holding default lifespans, warning thresholds, a group and
 * a sort order.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Item cho Catalog Loại linh kiện.
    /// </summary>
    public class TruckComponentTypeItem : BaseItem<int>
    {
        public string? Code { get; set; }

        public string? Name { get; set; }

        public int? DefaultLifespanKm { get; set; }

        public int? DefaultLifespanMonths { get; set; }

        public bool RequiresPosition { get; set; }

        public int? WarnBeforeKm { get; set; }

        public int? WarnBeforeDays { get; set; }

        public TruckComponentGroup GroupType { get; set; }

        /// <summary>
        /// Settable and not derived from GroupType, so the two can disagree unless they are filled
        /// together.
        /// </summary>
        public string? GroupTypeName { get; set; }

        /// <summary>
        /// Quantity per truck and reference cost are free text, so they need parsing before any
        /// arithmetic.
        /// </summary>
        public string? QuantityPerTruck { get; set; }

        public string? ReferenceCost { get; set; }

        public string? Note { get; set; }

        public bool IsActive { get; set; }

        public int SortOrder { get; set; }
    }
}
