/*
 * Lists truck maintenance link items; unlike its sibling results it derives from
 * BaseResultWithKey<int>.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckMaintLinkResult : BaseResultWithKey<int>
    {
        public List<TruckMaintLinkItem> Items { get; set; }
    }
}
