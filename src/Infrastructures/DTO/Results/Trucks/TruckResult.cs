/*
 * Returns truck items; Items has no initializer and starts out null.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckResult : BaseResult
    {
        public List<TruckItem> Items { get; set; }
    }
}
