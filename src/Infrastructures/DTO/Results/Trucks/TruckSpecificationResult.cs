/*
 * Returns truck specification items; Items stays null until a caller assigns a list.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckSpecificationResult : BaseResult
    {
        public List<TruckSpecificationItem> Items { get; set; }
    }
}
