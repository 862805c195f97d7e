/*
 * Returns truck asset items; Items has no initializer, so it starts out null.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckAssetResult : BaseResult
    {
        public List<TruckAssetItem> Items { get; set; }
    }
}
