/*
 * Manages reward rules that belong to a promotion program: listing them, creating or updating one,
 * and deleting one by id. Each call goes straight to the rule repository, with AutoMapper
 * converting between the rule entity, its model and its list item.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public class PromotionRewardRuleService : IPromotionRewardRuleService
    {
        private readonly IRepository<PromotionRewardRule> _ruleRepo;
        private readonly IMapper _mapper;
        public PromotionRewardRuleService(
            IRepository<PromotionRewardRule> ruleRepo,
            IMapper mapper)
        {
            _ruleRepo = ruleRepo;
            _mapper = mapper;
        }

        public async Task<List<PromotionRewardRuleItem>> GetByProgramId(int programId)
        {
            // Rules come back in ascending MinOrders order. A program with no rules yields an
            // empty list.
            var list = await _ruleRepo.Query().Where(r => r.PromotionProgramId == programId).OrderBy(r => r.MinOrders).ToListAsync();
            return _mapper.Map<List<PromotionRewardRuleItem>>(list);
        }

        public async Task<BaseResult> CreateOrUpdate(PromotionRewardRuleModel model)
        {
            // An Id above zero updates an existing rule. Otherwise a new rule is inserted.
            if (model.Id > 0)
            {
                var existing = await _ruleRepo.GetByIdAsync(model.Id);
                if (existing == null) return new BaseResult { Result = Lada.Framework.DTO.Result.Fail, Message = "Quy tắc không tồn tại" };

                // AutoMapper copies the model's values onto the loaded instance, so that same
                // entity is what UpdateAsync saves.
                _mapper.Map(model, existing);
                await _ruleRepo.UpdateAsync(existing);
                return new BaseResult { Result = Lada.Framework.DTO.Result.Success, Message = "Cập nhật quy tắc thành công" };
            }
            else
            {
                var entity = _mapper.Map<PromotionRewardRule>(model);
                await _ruleRepo.InsertAsync(entity);
                return new BaseResult { Result = Lada.Framework.DTO.Result.Success, Message = "Tạo quy tắc thành công" };
            }
        }

        public async Task<BaseResult> Delete(int id)
        {
            var entity = await _ruleRepo.GetByIdAsync(id);
            if (entity == null) return new BaseResult { Result = Lada.Framework.DTO.Result.Fail, Message = "Quy tắc không tồn tại" };

            await _ruleRepo.DeleteAsync(entity);
            return new BaseResult { Result = Lada.Framework.DTO.Result.Success, Message = "Xóa quy tắc thành công" };
        }
    }
}
