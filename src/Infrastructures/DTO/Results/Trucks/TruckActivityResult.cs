/*
 * Offers both a list and a single TruckActivityItem; either may stay null when unused.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckActivityResult : BaseResult
    {
        public List<TruckActivityItem> Items { get; set; }
        public TruckActivityItem Item { get; set; }
    }
}
