/*
 * Reads, writes and arranges income categories, which form a parent/child tree through ParentId
 * and are soft-deleted through IsDeleted. Every read skips deleted rows. Search and the hierarchy
 * readers load rows, convert them with ToItem, and then may fill approver user names from the user
 * repository or nest them through BuildHierarchy. CreateOrUpdateAsync validates a name that is
 * unique regardless of case, a parent chain with no cycle and an existing parent before it inserts
 * or updates. Write operations report their outcome in a BaseResult rather than throwing.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public class IncomeCategoryService : IIncomeCategoryService
    {
        /// <summary>
        /// Source of category rows; every query here filters on IsDeleted itself.
        /// </summary>
        private readonly IRepository<IncomeCategory> _incomeCategoryRepository;
        /// <summary>
        /// Used only to look up user names for the ApprovedBy ids of returned items.
        /// </summary>
        private readonly IUserRepository<User> _userRepository;
        
        public IncomeCategoryService(
            IRepository<IncomeCategory> incomeCategoryRepository,
            IUserRepository<User> userRepository)
        {
            _incomeCategoryRepository = incomeCategoryRepository;
            _userRepository = userRepository;
        }

        #region IIncomeCategoryService Implementation

        /// <summary>
        /// The predicate object is read dynamically: DisplayMode "tree" (any case) switches to an
        /// unpaged nested result, Keyword matches Name or Description regardless of case, and
        /// ParentId 0 means root rows only.
        /// </summary>
        public async Task<SmartTableResult<IncomeCategoryItem>> Search(SmartTableParam param)
        {
            // A null param is replaced so the paged path below still gets a value.
            param ??= new SmartTableParam();
            
            var query = _incomeCategoryRepository.Query()
                .Include(x => x.Parent)
                .Where(x => !x.IsDeleted);

            bool isTreeMode = false;
            if (param.Search?.PredicateObject != null)
            {
                dynamic predicateData = param.Search.PredicateObject;
                if (predicateData.DisplayMode != null)
                {
                    string displayMode = predicateData.DisplayMode.ToString().ToLower();
                    isTreeMode = displayMode == "tree";
                }
                if (predicateData.Keyword != null)
                {
                    string keyword = predicateData.Keyword.ToString().ToLower().Trim();
                    if (!string.IsNullOrEmpty(keyword))
                    {
                        // The keyword was lowered and trimmed above, so "  Rent " matches a name
                        // "Monthly RENT".
                        query = query.Where(x => x.Name.ToLower().Contains(keyword) || 
                                               (x.Description != null && x.Description.ToLower().Contains(keyword)));
                    }
                }
                
                if (predicateData.ParentId != null)
                {
                    // Convert.ToInt32 accepts a number or numeric string, so "3" filters to
                    // children of category 3.
                    int parentId = Convert.ToInt32(predicateData.ParentId);
                    if (parentId == 0)
                    {
                        query = query.Where(x => x.ParentId == null);
                    }
                    else
                    {
                        query = query.Where(x => x.ParentId == parentId);
                    }
                }
            }

            // Tree mode ignores paging in param: it loads every matching row and reports one page
            // whose TotalRecord counts top-level nodes only.
            if (isTreeMode)
            {
                var allItems = await query
                    .OrderBy(x => x.DisplayOrder)
                    .ThenBy(x => x.Name)
                    .Select(x => x.ToItem())
                    .ToListAsync();
                
                await PopulateApprovedByUserNames(allItems);
                // Rows with a null ParentId, or whose parent was not loaded, become top-level nodes.
                var treeItems = BuildTreeStructure(allItems);
                
                return new SmartTableResult<IncomeCategoryItem>
                {
                    Items = treeItems,
                    TotalRecord = treeItems.Count,
                    NumberOfPages = 1
                };
            }

            // The paged result holds the same item objects as the list passed below, so names
            // filled there appear in the result.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());
            
            if (result.Items.Any())
            {
                await PopulateApprovedByUserNames(result.Items.ToList());
            }
            
            return result;
        }

        /// <summary>
        /// Returns null when the id is missing or the row is soft-deleted.
        /// </summary>
        public async Task<IncomeCategoryItem?> GetByIdAsync(int id)
        {
            var ie = await _incomeCategoryRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            return ie != null ? ie.ToItem() : default;
        }

        /// <summary>
        /// Id of zero or less creates a row, a positive Id updates it; each check below returns
        /// Invalid at the first failure.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdateAsync(IncomeCategoryModel model, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Ok };

            try
            {
                // Kiểm tra tên đã tồn tại
                var isNameExists = await IsNameExistsAsync(model.Name, model.Id);
                // The current row is excluded by Id, so an update that keeps its own name passes.
                if (isNameExists)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Tên danh mục doanh thu đã tồn tại";
                    return result;
                }

                // A parent that is the category itself or one of its descendants is rejected here.
                if (model.ParentId.HasValue && model.ParentId == model.Id)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Danh mục không thể là cha của chính nó";
                    return result;
                }

                // Walks up the parent chain from the proposed parent; if it reaches this category,
                // the move would create a cycle. Example: category 5 given parent 8 whose parent
                // is 5 visits 8, then 5, and is rejected. New rows are skipped because nothing can
                // point to them yet.
                if (model.ParentId.HasValue && model.Id > 0)
                {
                    var ancestorId = model.ParentId;
                    var visited = new HashSet<int>();
                    // The visited set ends the walk if the stored chain already loops without
                    // passing through model.Id.
                    while (ancestorId.HasValue && visited.Add(ancestorId.Value))
                    {
                        if (ancestorId.Value == model.Id)
                        {
                            result.Result = Result.Invalid;
                            result.Message = "Danh mục không thể là cha của chính nó";
                            return result;
                        }
                        var currentId = ancestorId.Value;
                        // A missing row yields a null ParentId, ending the walk; this lookup does
                        // not filter deleted rows.
                        ancestorId = await _incomeCategoryRepository.Query()
                            .Where(x => x.Id == currentId)
                            .Select(x => x.ParentId)
                            .FirstOrDefaultAsync();
                    }
                }

                if (model.ParentId.HasValue)
                {
                    // The chosen parent must exist and not be soft-deleted.
                    var parentExists = await _incomeCategoryRepository.Query()
                        .AnyAsync(x => x.Id == model.ParentId.Value && !x.IsDeleted);
                    if (!parentExists)
                    {
                        result.Result = Result.Invalid;
                        result.Message = "Danh mục cha không tồn tại";
                        return result;
                    }
                }

                // Nếu Id là 0 thì là thêm mới, ngược lại là cập nhật
                if (model.Id <= 0)
                {
                    var entity = model.ToEntity();
                    // Creation and update times are read separately and may differ slightly.
                    entity.CreatedTime = DateTimeHelper.CurrentTime();
                    entity.UpdatedTime = DateTimeHelper.CurrentTime();
                    entity.CreatedBy = currentUser.UserId;
                    entity.CreatedByUserName = currentUser.UserName;
                    entity.UpdatedBy = currentUser.UserId;
                    entity.UpdatedByUserName = currentUser.UserName;

                    await _incomeCategoryRepository.InsertAsync(entity);
                    result.Message = "Tạo danh mục doanh thu thành công";
                }
                else
                {
                    var incomeCategory = await _incomeCategoryRepository.Query()
                        .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
                    
                    if (incomeCategory == null)
                    {
                        result.Result = Result.Invalid;
                        result.Message = "Không tìm thấy danh mục doanh thu";
                        return result;
                    }

                    // Only these fields are copied on update; creation audit fields keep their
                    // stored values.
                    incomeCategory.Name = model.Name;
                    incomeCategory.Description = model.Description;
                    incomeCategory.DisplayOrder = model.DisplayOrder;
                    incomeCategory.ParentId = model.ParentId;
                    incomeCategory.ApprovedBy = model.ApprovedBy;
                    incomeCategory.UpdatedTime = DateTimeHelper.CurrentTime();
                    incomeCategory.UpdatedBy = currentUser.UserId;
                    incomeCategory.UpdatedByUserName = currentUser.UserName;

                    await _incomeCategoryRepository.UpdateAsync(incomeCategory);
                    result.Message = "Cập nhật danh mục doanh thu thành công";
                }
            }
            catch (Exception ex)
            {
                // Any failure is returned as InternalServerError with the exception message
                // appended instead of propagating.
                result.Result = Result.InternalServerError;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Soft delete: the row is marked IsDeleted and audited, not removed.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Ok };

            try
            {
                var entity = await _incomeCategoryRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                
                if (entity == null)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không tìm thấy danh mục doanh thu";
                    return result;
                }

                // A category with any non-deleted child cannot be deleted; children must be
                // deleted or moved first.
                var hasChildren = await _incomeCategoryRepository.Query()
                    .AnyAsync(x => x.ParentId == id && !x.IsDeleted);
                
                if (hasChildren)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không thể xóa danh mục có danh mục con";
                    return result;
                }

                entity.IsDeleted = true;
                entity.UpdatedTime = DateTimeHelper.CurrentTime();
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _incomeCategoryRepository.UpdateAsync(entity);
                result.Message = "Xóa danh mục doanh thu thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.InternalServerError;
                result.Message = "Lỗi hệ thống: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Flat list of all non-deleted categories ordered by DisplayOrder then Name; approver
        /// names are not filled.
        /// </summary>
        public async Task<List<IncomeCategoryItem>> GetAllAsync()
        {
            var query = _incomeCategoryRepository.Query()
                .Where(x => !x.IsDeleted)
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name);

            var items = await query.Select(x => x.ToItem()).ToListAsync();
            
            return items;
        }

        /// <summary>
        /// Comparison is case-insensitive on both sides; excludeId 0 matches no row, so it suits
        /// new names.
        /// </summary>
        public async Task<bool> IsNameExistsAsync(string name, int excludeId = 0)
        {
            return await _incomeCategoryRepository.Query()
                .AnyAsync(x => x.Name.ToLower() == name.ToLower() && 
                              x.Id != excludeId && 
                              !x.IsDeleted);
        }

        /// <summary>
        /// Only rows with no ParentId become roots; a row whose parent is not among the loaded rows
        /// is reached from no root and is not returned. Approver names are not filled here.
        /// </summary>
        public async Task<List<IncomeCategoryItem>> GetHierarchyAsync()
        {
            var query = _incomeCategoryRepository.Query()
                .Include(x => x.Parent)
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name);

            var allItems = await query.Select(x => x.ToItem()).ToListAsync();

            var rootItems = allItems.Where(x => !x.ParentId.HasValue).ToList();
            // Children keep the DisplayOrder/Name order from the query, so siblings come out in
            // that order.
            var childItems = allItems.Where(x => x.ParentId.HasValue).ToList();

            foreach (var root in rootItems)
            {
                BuildHierarchy(root, childItems, 0);
            }

            return rootItems;
        }

        public async Task<List<IncomeCategoryItem>> GetRootCategoriesAsync()
        {
            var query = _incomeCategoryRepository.Query()
                .Where(x => !x.IsDeleted && x.ParentId == null)
            .OrderBy(x => x.DisplayOrder)
            .ThenBy(x => x.Name);

            var items = await query.Select(x => x.ToItem()).ToListAsync();
            
            return items;
        }

        /// <summary>
        /// Direct children only, not deeper descendants.
        /// </summary>
        public async Task<List<IncomeCategoryItem>> GetChildrenAsync(int parentId)
        {
            var items = await _incomeCategoryRepository.Query()
                .Where(x => !x.IsDeleted && x.ParentId == parentId)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.ToItem())
                .ToListAsync();
            
            return items;
        }

        /// <summary>
        /// Applies the same child rule as DeleteAsync without checking that the category itself
        /// exists.
        /// </summary>
        public async Task<bool> CanDeleteAsync(int id)
        {
            var hasChildren = await _incomeCategoryRepository.Query()
                .AnyAsync(x => x.ParentId == id && !x.IsDeleted);
            
            return !hasChildren;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Fills ApprovedByUserName in place with one user query for all distinct positive approver
        /// ids; items with no positive ApprovedBy are left untouched.
        /// </summary>
        private async Task PopulateApprovedByUserNames(List<IncomeCategoryItem> items)
        {
            var approvedByIds = items.Where(x => x.ApprovedBy > 0).Select(x => x.ApprovedBy).Distinct().ToList();
            if (!approvedByIds.Any())
                return;

            var users = await _userRepository.Query()
                .Where(u => approvedByIds.Contains(u.Id))
                .Select(u => new { Id = u.Id, UserName = u.UserName })
                .ToListAsync();

            foreach (var item in items)
            {
                if (item.ApprovedBy > 0)
                {
                    var user = users.FirstOrDefault(u => u.Id == item.ApprovedBy);
                    // An approver id with no matching user gets an empty name rather than null.
                    item.ApprovedByUserName = user?.UserName ?? "";
                }
            }
        }

        private List<IncomeCategoryItem> BuildTreeStructure(List<IncomeCategoryItem> allItems)
        {
            var loadedIds = new HashSet<int>(allItems.Select(x => x.Id));
            // Unlike GetHierarchyAsync, a row whose parent was filtered out still appears as a
            // root, so keyword or ParentId filters do not hide matches.
            var rootItems = allItems.Where(x => !x.ParentId.HasValue || !loadedIds.Contains(x.ParentId.Value)).ToList();
            // Rows promoted to root stay in this list, but no loaded row has their parent's id, so
            // none is nested twice.
            var childItems = allItems.Where(x => x.ParentId.HasValue).ToList();

            foreach (var root in rootItems)
            {
                BuildHierarchy(root, childItems, 0);
            }

            return rootItems;
        }

        /// <summary>
        /// Depth-first: sets Level, then attaches every item whose ParentId equals parent.Id,
        /// recursing first so each child arrives with its subtree built. Example: root 0, its child
        /// 1, grandchild 2.
        /// </summary>
        private void BuildHierarchy(IncomeCategoryItem parent, List<IncomeCategoryItem> allCategories, int level)
        {
            parent.Level = level;
            // Scans the whole list for each node, so the matching order follows the list's
            // DisplayOrder/Name order.
            var children = allCategories.Where(x => x.ParentId == parent.Id).ToList();
            
            foreach (var child in children)
            {
                BuildHierarchy(child, allCategories, level + 1);
                parent.Children.Add(child);
            }
        }

        #endregion
    }
}
