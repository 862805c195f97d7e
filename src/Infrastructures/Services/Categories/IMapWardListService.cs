/*
 * Declares map ward list administration plus province and ward lookups; wards are fetched per
 * province id, so a province must be known before its wards can be listed.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Categories;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public interface IMapWardListService
    {
        Task<List<MapWardListItem>> GetLists();
        Task<MapWardListModel> GetById(int id);
        Task<List<MapProvinceItem>> GetProvinces();
        Task<List<MapWardItem>> GetWards(int provinceId);
        /// <summary>
        /// Writes take the acting user's id and name explicitly, and CreateOrUpdate hands back an
        /// int key with its result.
        /// </summary>
        Task<BaseResultWithKey<int>> CreateOrUpdate(MapWardListModel model, int userId, string userName);
        Task<BaseResult> Delete(int id, int userId, string userName);
    }
}
