/*
 * Manages evaluation criteria and the groups that hold them, using one repository for each. Reads
 * start from the repository's Query(), include the owning Group, order by group sort order and
 * then criterion sort order, and map entities to items with ToItem. Writes map a model to an
 * entity and stamp audit fields from CurrentUser with UTC time. A missing id or a record that
 * cannot be found comes back as a Fail BaseResult with a message. No state is kept between calls
 * beyond the two injected repositories.
 */
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.DTO.SmartTable;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr
{
    public class EvaluationCriteriaService : IEvaluationCriteriaService
    {
        private readonly IRepository<EvaluationCriteriaGroup> _groupRepo;
        private readonly IRepository<EvaluationCriteria> _criteriaRepo;

        public EvaluationCriteriaService(
            IRepository<EvaluationCriteriaGroup> groupRepo,
            IRepository<EvaluationCriteria> criteriaRepo)
        {
            _groupRepo = groupRepo;
            _criteriaRepo = criteriaRepo;
        }

        public async Task<SmartTableResult<EvaluationCriteriaItem>> SearchAsync(SmartTableParam param)
        {
            // Group is included so the global search can match group names and so the ordering and
            // ToItem can read it. AsQueryable widens the variable's type so the Where results
            // below can be assigned back to it.
            var query = _criteriaRepo.Query().Include(c => c.Group).AsQueryable();

            // Each filter key is optional and is applied only when present and parseable. A
            // GroupId that is not a Guid, or an IsActive that is not a bool, is skipped silently
            // instead of failing the search.
            if (param.Search?.PredicateObject != null)
            {
                JObject filters = param.Search.PredicateObject;

                if (filters.ContainsKey("globalSearch"))
                {
                    // Lowering both the keyword and the compared names makes the match
                    // case-insensitive. An empty keyword adds no condition.
                    var keyword = filters["globalSearch"]?.ToString()?.ToLower();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        query = query.Where(c => c.Name.ToLower().Contains(keyword) ||
                                                (c.Group != null && c.Group.Name.ToLower().Contains(keyword)));
                    }
                }

                if (filters.ContainsKey("GroupId"))
                {
                    var groupIdStr = filters["GroupId"]?.ToString();
                    if (Guid.TryParse(groupIdStr, out var groupId))
                    {
                        query = query.Where(c => c.GroupId == groupId);
                    }
                }

                if (filters.ContainsKey("IsActive"))
                {
                    var activeStr = filters["IsActive"]?.ToString();
                    if (bool.TryParse(activeStr, out var isActive))
                    {
                        query = query.Where(c => c.IsActive == isActive);
                    }
                }
            }

            // The count runs after filtering but before paging, so the total covers every matching
            // row and not just the page.
            var total = await query.CountAsync();

            // Falls back to 25 when pagination is absent or the page size is zero or negative,
            // which keeps the division below from being by zero. For example, 60 matching rows at
            // 25 per page gives Ceiling(2.4) = 3 pages.
            var pageSize = param.Pagination?.PageSize > 0 ? param.Pagination.PageSize : 25;
            var start = param.Pagination?.Start ?? 0;
            var numberOfPages = (int)Math.Ceiling((double)total / pageSize);

            var items = await query
                .OrderBy(c => c.Group.SortOrder)
                .ThenBy(c => c.SortOrder)
                .Skip(start)
                .Take(pageSize)
                .ToListAsync();

            // From is 1-based and To is capped at the total. For example, start 50, page size 25
            // and 60 rows give From 51 and To 60. With no rows, From is 1, To is 0 and
            // NumberOfPages is 0.
            return new SmartTableResult<EvaluationCriteriaItem>
            {
                Items = items.Select(c => c.ToItem()).ToList(),
                TotalRecord = total,
                NumberOfPages = numberOfPages,
                From = start + 1,
                To = Math.Min(start + pageSize, total),
                LastPage = numberOfPages
            };
        }

        public async Task<EvaluationCriteriaItem> GetByIdAsync(Guid id)
        {
            var entity = await _criteriaRepo.Query()
                .Include(c => c.Group)
                .FirstOrDefaultAsync(c => c.Id == id);
            // Returns null when no criterion has this id.
            return entity?.ToItem();
        }

        public async Task<List<EvaluationCriteriaGroupItem>> GetGroupsAsync()
        {
            // The filtered include loads only criteria whose IsDeleted is false. Groups themselves
            // are not filtered by any flag.
            var entities = await _groupRepo.Query()
                .Include(c => c.Criteria.Where(cri => !cri.IsDeleted))
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            return entities.Select(g => g.ToItem()).ToList();
        }

        public async Task<BaseResult> CreateGroupAsync(EvaluationCriteriaGroupModel model, CurrentUser currentUser)
        {
            var entity = model.ToEntity();
            // The id is generated here and overwrites whatever ToEntity produced. Only the Created
            // fields are stamped.
            entity.Id = Guid.NewGuid();
            entity.CreatedBy = currentUser.UserId;
            entity.CreatedByUserName = currentUser.UserName;
            entity.CreatedTime = DateTimeOffset.UtcNow;
            await _groupRepo.InsertAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Tạo nhóm thành công" };
        }

        public async Task<BaseResult> UpdateGroupAsync(EvaluationCriteriaGroupModel model, CurrentUser currentUser)
        {
            // Without an id the method fails before reaching the repository.
            if (!model.Id.HasValue)
                return new BaseResult { Result = Result.Fail, Message = "Id không hợp lệ" };

            var entity = await _groupRepo.GetByIdAsync(model.Id.Value);
            if (entity == null)
                return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy" };

            // Only name, sort order and active flag come from the model. The Created audit fields
            // stay as stored.
            entity.Name = model.Name;
            entity.SortOrder = model.SortOrder;
            entity.IsActive = model.IsActive;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;
            entity.UpdatedTime = DateTimeOffset.UtcNow;
            await _groupRepo.UpdateAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Cập nhật thành công" };
        }

        public async Task<BaseResult> DeleteGroupAsync(Guid id)
        {
            var entity = await _groupRepo.GetByIdAsync(id);
            if (entity == null)
                return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy" };

            await _groupRepo.DeleteAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Xóa thành công" };
        }

        public async Task<List<EvaluationCriteriaItem>> GetAllCriteriaAsync()
        {
            // Returns every criterion regardless of IsActive, grouped by group sort order and then
            // criterion sort order.
            var entities = await _criteriaRepo.Query()
                .Include(c => c.Group)
                .OrderBy(c => c.Group.SortOrder)
                .ThenBy(c => c.SortOrder)
                .ToListAsync();

            return entities.Select(c => c.ToItem()).ToList();
        }

        public async Task<List<EvaluationCriteriaItem>> GetCriteriaByGroupAsync(Guid groupId)
        {
            // Ordered by criterion sort order alone, since every row belongs to the one requested
            // group.
            var entities = await _criteriaRepo.Query()
                .Include(c => c.Group)
                .Where(c => c.GroupId == groupId)
                .OrderBy(c => c.SortOrder)
                .ToListAsync();

            return entities.Select(c => c.ToItem()).ToList();
        }

        public async Task<BaseResult> CreateCriteriaAsync(EvaluationCriteriaModel model, CurrentUser currentUser)
        {
            var entity = model.ToEntity();
            entity.Id = Guid.NewGuid();
            entity.CreatedBy = currentUser.UserId;
            entity.CreatedByUserName = currentUser.UserName;
            entity.CreatedTime = DateTimeOffset.UtcNow;
            await _criteriaRepo.InsertAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Tạo tiêu chí thành công" };
        }

        public async Task<BaseResult> UpdateCriteriaAsync(EvaluationCriteriaModel model, CurrentUser currentUser)
        {
            if (!model.Id.HasValue)
                return new BaseResult { Result = Result.Fail, Message = "Id không hợp lệ" };

            var entity = await _criteriaRepo.GetByIdAsync(model.Id.Value);
            if (entity == null)
                return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy" };

            // GroupId is copied from the model, so an update can move a criterion to another
            // group.
            entity.GroupId = model.GroupId;
            entity.Name = model.Name;
            entity.MaxScore = model.MaxScore;
            entity.SortOrder = model.SortOrder;
            entity.IsActive = model.IsActive;
            entity.UpdatedBy = currentUser.UserId;
            entity.UpdatedByUserName = currentUser.UserName;
            entity.UpdatedTime = DateTimeOffset.UtcNow;
            await _criteriaRepo.UpdateAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Cập nhật thành công" };
        }

        public async Task<BaseResult> DeleteCriteriaAsync(Guid id)
        {
            var entity = await _criteriaRepo.GetByIdAsync(id);
            if (entity == null)
                return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy" };

            await _criteriaRepo.DeleteAsync(entity);
            return new BaseResult { Result = Result.Success, Message = "Xóa thành công" };
        }
    }
}
