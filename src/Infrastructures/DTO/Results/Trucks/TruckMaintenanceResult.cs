/*
 * Returns truck maintenance items; Items stays null until a caller assigns it.
 */
using System.Collections.Generic;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks
{
    public class TruckMaintenanceResult : BaseResult
    {
        public List<TruckMaintenanceItem> Items { get; set; }
    }
}
