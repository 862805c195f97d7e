/*
 * Backs the admin screens for promotion programs: a filtered, newest-first search, create or
 * update with duplicate-code checks, lookup by id, delete, and a status switch. Programs and their
 * conditions sit in two repositories, and an edit swaps the old condition rows for new ones.
 * AutoMapper moves data between the entities and their DTOs. Each method reports its outcome
 * through a BaseResult message rather than by throwing. The exception is GetById, which returns
 * null when no program has the id.
 */
using AutoMapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Promotions;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Promotions;
using Soldevel.BackEnd.Infrastructures.DTO.Results;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Promotions
{
    public class PromotionProgramService : IPromotionProgramService
    {
        private readonly IRepository<PromotionProgram> _repository;
        /// <summary>
        /// Condition rows are written through their own repository, separate from the program
        /// entity. An edit deletes and reinserts them here.
        /// </summary>
        private readonly IRepository<PromotionCondition> _conditionRepository;
        private readonly IMapper _mapper;

        public PromotionProgramService(IRepository<PromotionProgram> repository, IRepository<PromotionCondition> conditionRepository, IMapper mapper)
        {
            _repository = repository;
            _conditionRepository = conditionRepository;
            _mapper = mapper;
        }

        /// <summary>
        /// Filters come from the JSON predicate object under the keys "search", "status" and
        /// "promotionType". Filters that are present combine with AND.
        /// </summary>
        public async Task<SmartTableResult<PromotionProgramItem>> Search(SmartTableParam param)
        {
            // Codes are included so the mapper can fill them into each PromotionProgramItem.
            var query = _repository.Query().Include(p => p.Codes).AsQueryable();

            // Search theo tên hoặc code
            if (param.Search?.PredicateObject is not null && 
                ((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("search", out var searchToken) && 
                searchToken != null)
            {
                // Both sides are lowercased, so the match ignores case. For example, "SUMMER"
                // becomes "summer" and matches a program named "Summer Sale" or one whose code
                // contains "summer".
                var searchValue = searchToken.ToString().ToLower();
                if (!string.IsNullOrEmpty(searchValue))
                {
                    query = query.Where(p => 
                        p.Name.ToLower().Contains(searchValue) || 
                        p.Code.ToLower().Contains(searchValue)
                    );
                }
            }

            // Filter theo status
            if (param.Search?.PredicateObject != null)
            {
                // The cast throws if PredicateObject is not a JObject. A status text that
                // Enum.TryParse cannot read, such as a misspelled name, is skipped silently, so no
                // status filter is applied.
                if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("status", out var statusToken) && statusToken != null)
                {
                    if (Enum.TryParse<PromotionStatus>(statusToken.ToString(), out var status))
                    {
                        query = query.Where(p => p.Status == status);
                    }
                }

                if (((Newtonsoft.Json.Linq.JObject)param.Search.PredicateObject).TryGetValue("promotionType", out var typeToken) && typeToken != null)
                {
                    // This follows the same rule as status. An unparseable promotionType adds no
                    // filter instead of returning an empty result.
                    if (Enum.TryParse<PromotionType>(typeToken.ToString(), out var promotionType))
                    {
                        query = query.Where(p => p.PromotionType == promotionType);
                    }
                }
            }

            // Sorting happens before ToSmartTableResultAsync gets the query, so rows come back
            // newest first. The lambda maps each entity to an item.
            query = query.OrderByDescending(p => p.CreatedTime);

            return await query.ToSmartTableResultAsync(param, (p) =>
            {
                return _mapper.Map<PromotionProgramItem>(p);
            });
        }

        /// <summary>
        /// An Id above zero means edit. Zero or a negative Id means create. Any exception in either
        /// branch is caught and returned as Fail, with the exception text after "Lỗi: ".
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(PromotionProgramModel model)
        {
            var result = new BaseResult();
            
            try
            {
                if (model.Id > 0)
                {
                    // Conditions are loaded so the old set can be deleted below.
                    var entity = await _repository.Query()
                        .Include(p => p.Conditions)
                        .FirstOrDefaultAsync(p => p.Id == model.Id);
                    
                    if (entity == null)
                    {
                        result.Result = Result.Fail;
                        result.Message = "Không tìm thấy chương trình khuyến mãi";
                        return result;
                    }

                    // Kiểm tra code trùng
                    if (await _repository.Query().AnyAsync(p => p.Code == model.Code && p.Id != model.Id))
                    {
                        result.Result = Result.Fail;
                        result.Message = "Mã chương trình đã tồn tại";
                        return result;
                    }

                    entity.Code = model.Code;
                    entity.Name = model.Name;
                    entity.Description = model.Description;
                    entity.PromotionType = model.PromotionType;
                    entity.DiscountValue = model.DiscountValue;
                    entity.MaxDiscountValue = model.MaxDiscountValue;
                    entity.StartAt = model.StartAt;
                    entity.EndAt = model.EndAt;
                    entity.Status = model.Status;
                    entity.AppliesAutomatically = model.AppliesAutomatically;
                    entity.Stackable = model.Stackable;
                    entity.Priority = model.Priority;
                    entity.BudgetTotal = model.BudgetTotal;
                    entity.BudgetPerDay = model.BudgetPerDay;
                    entity.UsageLimitTotal = model.UsageLimitTotal;
                    entity.UsageLimitPerCustomer = model.UsageLimitPerCustomer;
                    entity.UsageLimitPerDay = model.UsageLimitPerDay;
                    entity.UpdatedBy = model.UpdatedBy;
                    entity.UpdatedByUserName = model.UpdatedByUserName;
                    entity.UpdatedTime = DateTimeOffset.Now;

                    // Old conditions are deleted before the new ones are inserted. The model's
                    // list is the full new set, not a diff. An empty or null list leaves the
                    // program with no conditions.
                    if (entity.Conditions.Any())
                    {
                        await _conditionRepository.DeleteAsync(entity.Conditions);
                    }

                    if (model.Conditions != null && model.Conditions.Any())
                    {
                        var conditions = model.Conditions.Select(c =>
                        {
                            var condition = _mapper.Map<PromotionCondition>(c);
                            // A recreated row is a new row, whatever id the client sent.
                            condition.Id = default;
                            condition.PromotionProgramId = entity.Id;
                            condition.CreatedBy = model.UpdatedBy;
                            condition.CreatedByUserName = model.UpdatedByUserName;
                            condition.CreatedTime = DateTimeOffset.Now;
                            return condition;
                        }).ToList();
                        await _conditionRepository.InsertAsync(conditions);
                    }

                    // The program row is saved last, after the condition rows have been replaced.
                    await _repository.UpdateAsync(entity);
                    
                    result.Message = "Cập nhật chương trình khuyến mãi thành công";
                }
                else
                {
                    // Without an Id to exclude, any existing program with the same code blocks
                    // creation.
                    if (await _repository.Query().AnyAsync(p => p.Code == model.Code))
                    {
                        result.Result = Result.Fail;
                        result.Message = "Mã chương trình đã tồn tại";
                        return result;
                    }

                    var entity = _mapper.Map<PromotionProgram>(model);
                    // The model carries only updater fields, so they also fill the creator fields
                    // of a new program.
                    entity.CreatedBy = model.UpdatedBy;
                    entity.CreatedByUserName = model.UpdatedByUserName;
                    entity.CreatedTime = DateTimeOffset.Now;
                    entity.UpdatedTime = DateTimeOffset.Now;

                    // The program is inserted first because the conditions built below read
                    // entity.Id for their PromotionProgramId.
                    await _repository.InsertAsync(entity);

                    if (model.Conditions != null && model.Conditions.Any())
                    {
                        var conditions = model.Conditions.Select(c =>
                        {
                            var condition = _mapper.Map<PromotionCondition>(c);
                            condition.PromotionProgramId = entity.Id;
                            condition.CreatedBy = model.UpdatedBy;
                            condition.CreatedByUserName = model.UpdatedByUserName;
                            condition.CreatedTime = DateTimeOffset.Now;
                            return condition;
                        }).ToList();
                        await _conditionRepository.InsertAsync(conditions);
                    }
                    
                    result.Message = "Tạo chương trình khuyến mãi thành công";
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns null when no program has this id. Its live conditions are included so the model
        /// carries them (an edit deletes the old set).
        /// </summary>
        public async Task<PromotionProgramModel> GetById(int id)
        {
            var entity = await _repository.Query()
                .Include(p => p.Conditions.Where(c => !c.IsDeleted))
                .FirstOrDefaultAsync(p => p.Id == id);

            if (entity == null) return null;

            return _mapper.Map<PromotionProgramModel>(entity);
        }

        public async Task<BaseResult> Delete(int id)
        {
            var result = new BaseResult();
            // Only the program row is passed to DeleteAsync here.
            var entity = await _repository.GetByIdAsync(id);
            
            if (entity == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy chương trình khuyến mãi";
                return result;
            }
            await _repository.DeleteAsync(entity);
            
            result.Message = "Xóa chương trình khuyến mãi thành công";
            return result;
        }

        /// <summary>
        /// Only the status and the audit fields change. The rest of the program is left as stored.
        /// </summary>
        public async Task<BaseResult> ChangeStatus(int id, PromotionStatus status, int updatedBy, string updatedByUserName)
        {
            var result = new BaseResult();
            var entity = await _repository.GetByIdAsync(id);
            
            if (entity == null)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy chương trình khuyến mãi";
                return result;
            }
            entity.Status = status;
            entity.UpdatedBy = updatedBy;
            entity.UpdatedByUserName = updatedByUserName;
            entity.UpdatedTime = DateTimeOffset.Now;

            await _repository.UpdateAsync(entity);
            // The message embeds the enum member's name through its ToString form.
            result.Message = $"Đã chuyển trạng thái thành {status}";
            return result;
        }
    }
}
