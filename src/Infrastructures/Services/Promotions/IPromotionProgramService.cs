/*
 * Declares promotion program management: SmartTable search, create-or-update, nullable lookup by
 * id, delete and status changes.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public interface IPromotionProgramService
    {
        Task<SmartTableResult<PromotionProgramItem>> Search(SmartTableParam param);
        Task<BaseResult> CreateOrUpdate(PromotionProgramModel model);
        Task<PromotionProgramModel?> GetById(int id);
        Task<BaseResult> Delete(int id);
        /// <summary>
        /// Besides the id and new PromotionStatus, the caller passes the updater's id and name.
        /// </summary>
        Task<BaseResult> ChangeStatus(int id, PromotionStatus status, int updatedBy, string updatedByUserName);
    }
}
