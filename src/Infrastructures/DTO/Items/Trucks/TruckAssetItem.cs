/*
 * One asset attached to a truck through TruckId.
 */
using Lada.Framework.DTO;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckAssetItem : BaseItem<int>
    {
        public int TruckId { get; set; }

        [MaxLength(512)]
        public string? Name { get; set; }

        public int LifeCycle { get; set; }

        public decimal UnitPrice { get; set; }

        /// <summary>
        /// Quantity is a float while UnitPrice is a decimal, so multiplying them needs an explicit
        /// conversion in C#.
        /// </summary>
        public float Quantity { get; set; }
    }
}
