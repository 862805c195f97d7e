/*
 * Describes one priced asset belonging to a truck.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckAssetModel : BaseModel<int>
{
    public int TruckId { get; set; }
    [MaxLength(512)]
    public string Name { get; set; }
    public int LifeCycle { get; set; }
    public decimal UnitPrice { get; set; } = 0;
    /// <summary>
    /// Quantity is a float, so fractional amounts such as 1.5 are allowed.
    /// </summary>
    public float Quantity { get; set; } = 0;
}
