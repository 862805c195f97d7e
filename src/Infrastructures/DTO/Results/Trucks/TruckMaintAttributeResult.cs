/*
 * Returns maintenance attribute items; Items starts null, as it has no initializer.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckMaintAttributeResult : BaseResult
    {
        public List<TruckMaintAttributeItem> Items { get; set; }
    }
}
