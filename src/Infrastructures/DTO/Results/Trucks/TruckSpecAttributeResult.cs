/*
 * Returns spec attribute items; Items starts null, as it has no initializer.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckSpecAttributeResult : BaseResult
    {
        public List<TruckSpecAttributeItem> Items { get; set; }
    }
}
