/*
 * Declares garage operations: table search, listing, lookup by id, create-or-update and delete.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IGarageService
    {
        Task<SmartTableResult<GarageItem>> Search(SmartTableParam param);

        /// <summary>
        /// onlyActive defaults to true, so callers must pass false explicitly to change it.
        /// </summary>
        Task<List<GarageItem>> GetAll(bool onlyActive = true);

        /// <summary>
        /// Returns a nullable item, so callers must handle null.
        /// </summary>
        Task<GarageItem?> GetById(int id);

        Task<BaseResult> CreateOrUpdate(GarageModel param);

        /// <summary>
        /// Delete takes the acting user's id and name, while CreateOrUpdate takes only the model.
        /// </summary>
        Task<BaseResult> Delete(int id, int userId, string userName);
    }
}
