/*
 * Declares listing, creating and deleting aliases for truck component types.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface IComponentTypeAliasService
    {
        /// <summary>
        /// componentTypeId is nullable, so callers may omit it.
        /// </summary>
        Task<List<TruckComponentTypeAliasItem>> GetAll(int? componentTypeId);
        /// <summary>
        /// Create returns a result carrying an int key, and both writes take the acting user's id
        /// and name.
        /// </summary>
        Task<BaseResultWithKey<int>> Create(TruckComponentTypeAliasModel model, int userId, string userName);
        Task<BaseResult> Delete(int id, int userId, string userName);
    }
}
