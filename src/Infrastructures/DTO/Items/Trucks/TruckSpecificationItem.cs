/*
 * Gives a truck's specification for one attribute: its life cycle in days and kilometres, its unit
 * price, quantity and unit, and a note. The unit text is computed from TruckUnit on read.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckSpecificationItem : BaseItem<int>
{
    public int TruckId { get; set; }

    [MaxLength(2048)]
    public string? Note { get; set; }

    public int LifeCycleByDay { get; set; }

    public int LifeCycleByKm { get; set; }

    public decimal UnitPrice { get; set; }

    /// <summary>
    /// A float here, while UnitPrice is a decimal.
    /// </summary>
    public float Quantity { get; set; }

    public Units TruckUnit { get; set; }

    public string TruckUnitStr => EnumHelper.GetDescription(TruckUnit);

    public int TruckAttributeId { get; set; }
}
