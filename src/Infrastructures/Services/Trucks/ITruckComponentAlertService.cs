/*
 * Declares a table search of truck component alerts, limited by a MaintenanceAgencyScope, the same
 * type the scope resolver produces from a user id.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckComponentAlertService
    {
        Task<SmartTableResult<TruckComponentAlertItem>> Search(SmartTableParam param, MaintenanceAgencyScope scope);
    }
}
