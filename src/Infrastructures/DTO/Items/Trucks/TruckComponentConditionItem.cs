/*
 * Describes one component's full condition: installation facts, effective lifespans, distance and
 * time used and remaining, a due date, percentages, an alert level and the last replacement. Every
 * numeric figure is supplied by whoever fills the item, and none is computed here. The Str
 * properties only format or describe those values on each read, returning an empty string or a
 * fixed label when the source is null.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    /// <summary>
    /// Row chi tiết 1 linh kiện với đầy đủ số liệu Guard (KmUsed/Remaining/KmPercent/...).
    /// Dùng cho drilldown "Quản lý linh kiện của xe X".
    /// </summary>
    public class TruckComponentConditionItem : Lada.Framework.DTO.BaseItem<int>
    {
        public int TruckComponentId { get; set; }

        public int TruckId { get; set; }

        public string? LicensePlate { get; set; }

        public int ComponentTypeId { get; set; }

        public string? ComponentTypeName { get; set; }

        public ComponentPosition Position { get; set; }

        public string PositionStr => EnumHelper.GetDescription(Position);

        public DateTimeOffset InstalledDate { get; set; }

        /// <summary>
        /// InstalledDate is not nullable, so this string is always filled, unlike the due and
        /// replacement dates.
        /// </summary>
        public string InstalledDateStr => InstalledDate.ToString("dd/MM/yyyy");

        public int? InstalledOdo { get; set; }

        public ComponentSource Source { get; set; }

        public string SourceStr => EnumHelper.GetDescription(Source);

        /// <summary>
        /// Either lifespan may be null, so a component can be tracked by distance only, by time
        /// only, or by neither.
        /// </summary>
        public int? EffectiveLifespanKm { get; set; }

        public int? EffectiveLifespanMonths { get; set; }

        public int? KmUsed { get; set; }

        public int? KmRemaining { get; set; }

        public int? DaysUsed { get; set; }

        public int? DaysRemaining { get; set; }

        public DateTimeOffset? DueDate { get; set; }

        /// <summary>
        /// Empty string when no due date is set.
        /// </summary>
        public string DueDateStr => DueDate?.ToString("dd/MM/yyyy") ?? string.Empty;

        /// <summary>
        /// No range is enforced on the percentage fields; their scale depends on the code that
        /// fills them.
        /// </summary>
        public decimal? KmPercent { get; set; }

        public decimal? TimePercent { get; set; }

        public decimal? UsagePercent { get; set; }

        public ComponentAlertLevel? Level { get; set; }

        /// <summary>
        /// A null Level means no alert; the string then shows a fixed normal label instead of an
        /// enum description.
        /// </summary>
        public string LevelStr => Level != null ? EnumHelper.GetDescription(Level.Value) : "Bình thường";

        public string? ConditionNote { get; set; }

        public DateTimeOffset? LastReplacedAt { get; set; }

        /// <summary>
        /// Empty when the component has never been replaced.
        /// </summary>
        public string LastReplacedAtStr => LastReplacedAt?.ToString("dd/MM/yyyy") ?? string.Empty;

        /// <summary>
        /// Garage nơi đã thay lần gần nhất.
        /// </summary>
        public string? LastReplacedGarage { get; set; }
    }
}
