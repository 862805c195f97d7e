/*
 * Catalog entry for a kind of part whose wear is tracked, with default lifespans in km and months
 * and warning margins before they run out.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Loại phụ tùng theo dõi tuổi thọ.
/// </summary>
public class TruckComponentType : BaseEntityWithKey<int>
{
    public string? Code { get; set; }
    public string? Name { get; set; }
    public int? DefaultLifespanKm { get; set; }
    public int? DefaultLifespanMonths { get; set; }
    /// <summary>
    /// Marks kinds whose fitted parts need a ComponentPosition, as with parts fitted at several
    /// places on one truck.
    /// </summary>
    public bool RequiresPosition { get; set; }
    public int? WarnBeforeKm { get; set; }
    public int? WarnBeforeDays { get; set; }
    public TruckComponentGroup GroupType { get; set; }
    /// <summary>
    /// Quantity and reference cost are free text, not numbers, so they cannot be summed or compared
    /// as stored.
    /// </summary>
    public string? QuantityPerTruck { get; set; }
    public string? ReferenceCost { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}
