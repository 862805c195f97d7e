/*
 * Describes one specification line of a truck: its attribute, unit, quantity, price, and life
 * cycle by days and by km.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckSpecificationModel : BaseModel<int>
{
    public int TruckId { get; set; }

    [MaxLength(2048)]
    public string Note { get; set; }
    public int LifeCycleByDay { get; set; }
    public int LifeCycleByKm { get; set; }

    public decimal UnitPrice { get; set; } = 0;

    /// <summary>
    /// Quantity is a float and UnitPrice a decimal, and both default to 0.
    /// </summary>
    public float Quantity { get; set; } = 0;
    public int TruckAttributeId { get; set; }
    public Units TruckUnit { get; set; }
}
