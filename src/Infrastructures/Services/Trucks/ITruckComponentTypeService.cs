/*
 * Declares component type operations: table search, listing, lookup, create-or-update and delete,
 * the same method set as the garage service.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckComponentTypeService
    {
        Task<SmartTableResult<TruckComponentTypeItem>> Search(SmartTableParam param);

        /// <summary>
        /// onlyActive defaults to true.
        /// </summary>
        Task<List<TruckComponentTypeItem>> GetAll(bool onlyActive = true);

        Task<TruckComponentTypeItem?> GetById(int id);

        Task<BaseResult> CreateOrUpdate(TruckComponentTypeModel param);

        /// <summary>
        /// Only Delete takes the acting user's id and name.
        /// </summary>
        Task<BaseResult> Delete(int id, int userId, string userName);
    }
}
