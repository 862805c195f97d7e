/*
 * Declares promotion code management: search optionally narrowed to one program, single and bulk
 * creation, lookup, deletion and status changes.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public interface IPromotionCodeService
    {
        /// <summary>
        /// Leaving promotionProgramId null searches without a program filter.
        /// </summary>
        Task<SmartTableResult<PromotionCodeItem>> Search(SmartTableParam param, int? promotionProgramId = null);
        Task<BaseResult> CreateOrUpdate(PromotionCodeModel model);
        /// <summary>
        /// The model is nullable, so callers must handle a code that is not found.
        /// </summary>
        Task<PromotionCodeModel?> GetById(int id);
        Task<BaseResult> Delete(int id);
        
        /// <summary>
        /// Generate multiple random codes for a program
        /// </summary>
        Task<BaseResult> GenerateCodes(GenerateCodesModel model);
        
        /// <summary>
        /// Needs only the id and the new PromotionCodeStatus, with no updater identity, unlike the
        /// program status change.
        /// </summary>
        Task<BaseResult> ChangeStatus(int id, PromotionCodeStatus status);
    }
}
