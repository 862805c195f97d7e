/*
 * Entity for one part fitted on one truck, tied to a TruckComponentType and an optional position.
 * It records when it was fitted and at what odometer reading, and can override the type's
 * lifespan.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Phụ tùng đang lắp trên một xe.
/// </summary>
public class TruckComponent : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public int ComponentTypeId { get; set; }
    public ComponentPosition Position { get; set; }
    public DateTimeOffset InstalledDate { get; set; }
    public int? InstalledOdo { get; set; }
    public ComponentSource Source { get; set; }
    /// <summary>
    /// The factory-fit date and odometer are kept apart from InstalledDate and InstalledOdo, and
    /// either may be null.
    /// </summary>
    public DateTimeOffset? FactoryInstalledDate { get; set; }
    public int? FactoryInstalledOdo { get; set; }
    /// <summary>
    /// Nullable per-part limits kept beside the type's DefaultLifespanKm and DefaultLifespanMonths;
    /// null means no override is stored.
    /// </summary>
    public int? LifespanKmOverride { get; set; }
    public int? LifespanMonthsOverride { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public virtual Truck? Truck { get; set; }
    public virtual TruckComponentType? ComponentType { get; set; }
}
