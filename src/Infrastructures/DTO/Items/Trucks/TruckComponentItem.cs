/*
 * A list row for one component on a truck, with names for type, position and source alongside
 * their values. Position and Source are plain ints here, not enums, so their names must be
 * supplied by whoever fills the item.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Item trả về cho list TruckComponent — read-only.
    /// Include ComponentTypeName + PositionName cho UI không phải lookup riêng.
    /// </summary>
    public class TruckComponentItem : BaseItem<int>
    {
        public int TruckId { get; set; }

        public string? LicensePlate { get; set; }

        public int ComponentTypeId { get; set; }

        public string? ComponentTypeName { get; set; }

        public int Position { get; set; }

        public string? PositionName { get; set; }

        public DateTimeOffset InstalledDate { get; set; }

        public int? InstalledOdo { get; set; }

        public int Source { get; set; }

        public string? SourceName { get; set; }

        /// <summary>
        /// The overrides sit beside the effective lifespans, but this class does not derive the
        /// effective values from them.
        /// </summary>
        public int? LifespanKmOverride { get; set; }

        public int? LifespanMonthsOverride { get; set; }

        public int? EffectiveLifespanKm { get; set; }

        public int? EffectiveLifespanMonths { get; set; }

        public string? Note { get; set; }

        public bool IsActive { get; set; }
    }
}
