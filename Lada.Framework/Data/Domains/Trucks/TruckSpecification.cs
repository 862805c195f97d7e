/*
 * Entity for one periodic part or supply on a truck. It holds a lifecycle in days and km, a unit
 * price and a quantity in TruckUnit.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Thông số, vật tư định kỳ của xe.
/// </summary>
public class TruckSpecification : BaseEntityWithKey<int>
{
    public int TruckId { get; set; }
    public string? Note { get; set; }
    public int LifeCycleByDay { get; set; }
    public int LifeCycleByKm { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Quantity is a float while UnitPrice is decimal, so fractional amounts such as 2.5 litres
    /// fit.
    /// </summary>
    public float Quantity { get; set; }
    public Units TruckUnit { get; set; }
    public int TruckAttributeId { get; set; }
}
