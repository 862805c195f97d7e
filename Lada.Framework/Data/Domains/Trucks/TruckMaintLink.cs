/*
 * Entity for one line item of a maintenance visit. A line can point at a maintenance attribute
 * with a value and unit, at a fitted component with an action, or at both, and can carry its own
 * cost.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Một dòng hạng mục của lần bảo dưỡng.
/// </summary>
public class TruckMaintLink : BaseEntityWithKey<int>
{
    public int TruckMaintenanceId { get; set; }
    public int? TruckMaintAttributeId { get; set; }
    /// <summary>
    /// The value is a string, so its meaning depends on the Units in the next field.
    /// </summary>
    public string? TruckMaintenanceValue { get; set; }
    public Units TruckMaintenanceUnit { get; set; }
    public int? TruckComponentId { get; set; }
    public MaintenanceActionType? ActionType { get; set; }
    public decimal? LineCost { get; set; }
    public virtual TruckMaintenance? TruckMaintenance { get; set; }
    public virtual TruckMaintAttribute? TruckMaintAttribute { get; set; }
    public virtual TruckComponent? TruckComponent { get; set; }
}
