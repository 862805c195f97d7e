/*
 * Declares reward rule management for promotion programs: list by program id, create-or-update,
 * and delete by rule id.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public interface IPromotionRewardRuleService
    {
        /// <summary>
        /// Returns a program's rules as an unpaged list.
        /// </summary>
        Task<List<PromotionRewardRuleItem>> GetByProgramId(int programId);
        Task<BaseResult> CreateOrUpdate(PromotionRewardRuleModel model);
        Task<BaseResult> Delete(int id);
    }
}
