/*
 * Declares a driver's financial info lookup and a SmartTable search returning DriverFinOrderItem
 * rows, both scoped by user id.
 */
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp
{
    public interface IDriverFinService
    {
        Task<DriverFinModel> GetDriverFinancialInfo(int userId);
        Task<SmartTableResult<DriverFinOrderItem>> Search(SmartTableParam param, int userId);
    }
}
