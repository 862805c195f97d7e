/*
 * Declares truck asset lookup by a set of ids, create-or-update and delete.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Trucks;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks
{
    public interface ITruckAssetService
    {
        #region Asset

        Task<TruckAssetResult> GetByIds(KeyModels<int> param);
        Task<BaseResult> CreateOrUpdate(TruckAssetModel param);
        /// <summary>
        /// Delete takes a TruckModel rather than an asset model, as the activity service's Delete
        /// does; CreateOrUpdate returns only a BaseResult, not the asset.
        /// </summary>
        Task<BaseResult> Delete(TruckModel param);

        #endregion
    }
}
