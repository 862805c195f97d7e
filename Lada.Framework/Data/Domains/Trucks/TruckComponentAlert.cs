/*
 * Entity for one replacement-due alert on a fitted part. It stores TruckId beside TruckComponentId
 * and freezes the km and days used when the alert fired.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Cảnh báo đến hạn thay của một phụ tùng.
/// </summary>
public class TruckComponentAlert : BaseEntityWithKey<int>
{
    public int TruckComponentId { get; set; }
    public int TruckId { get; set; }
    public ComponentAlertLevel Level { get; set; }
    public DateTimeOffset TriggeredDate { get; set; }
    public int? SnapshotKmUsed { get; set; }
    public int? SnapshotDaysUsed { get; set; }
    /// <summary>
    /// Both timestamps start null and are set only once the alert is notified or resolved.
    /// </summary>
    public DateTimeOffset? NotifiedAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public virtual TruckComponent? TruckComponent { get; set; }
    public virtual Truck? Truck { get; set; }
}
