/*
 * Manages expense categories stored as a parent/child tree, with soft deletion through an
 * IsDeleted flag that every read here filters on. Search either pages results through the
 * SmartTable helper or, in tree mode, loads every match and nests it in memory.
 * CreateOrUpdateAsync runs its checks in order before writing: unique code, unique name, a parent
 * that exists and is not itself, and no cycle. Tree building in Search and GetHierarchyAsync goes
 * through the recursive BuildHierarchy, which sets Level and fills Children. Approver user names
 * come from a second repository in one batched query after the categories are loaded.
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

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service implementation cho ExpenseCategory
    /// </summary>
    public class ExpenseCategoryService : IExpenseCategoryService
    {
        /// <summary>
        /// Holds the category entities; every query in this class starts from its Query().
        /// </summary>
        private readonly IRepository<ExpenseCategory> _expenseCategoryRepository;
        /// <summary>
        /// Used only to look up the user names of category approvers.
        /// </summary>
        private readonly IUserRepository<User> _userRepository;

        public ExpenseCategoryService(IRepository<ExpenseCategory> expenseCategoryRepository, IUserRepository<User> userRepository)
        {
            _expenseCategoryRepository = expenseCategoryRepository;
            _userRepository = userRepository;
        }

        public async Task<SmartTableResult<ExpenseCategoryItem>> Search(SmartTableParam? param)
        {
            // A null parameter is treated as an empty search, so paging and filters fall back to
            // the defaults of a new SmartTableParam.
            if (param == null)
                param = new SmartTableParam();

            var query = _expenseCategoryRepository.Query()
                .Include(x => x.Parent)
                .Where(x => !x.IsDeleted);

            // Xử lý logic đặc biệt cho DisplayMode = "tree"
            bool isTreeMode = false;
            // DisplayMode is compared as lowercase text, so "Tree" and "TREE" also select tree
            // mode.
            if (param.Search?.PredicateObject?.DisplayMode != null && param.Search.PredicateObject.DisplayMode.ToString().ToLower() == "tree")
            {
                isTreeMode = true;
            }

            // Xử lý tìm kiếm
            if (param.Search?.PredicateObject?.Keyword != null)
            {
                // The keyword is lowercased and trimmed before matching; a keyword made only of
                // spaces adds no filter.
                string keyword = param.Search.PredicateObject.Keyword.ToString().ToLower().Trim();
                if (!string.IsNullOrEmpty(keyword))
                {
                    query = query.Where(x => x.Name.ToLower().Contains(keyword) ||
                                           x.Description.ToLower().Contains(keyword) ||
                                           (x.Code != null && x.Code.ToLower().Contains(keyword)));
                }
            }

            // Xử lý lọc theo parentId
            if (param.Search?.PredicateObject?.ParentId != null)
            {
                // A ParentId of 0 means "top-level only" rather than a real parent id.
                int parentId = Convert.ToInt32(param.Search.PredicateObject.ParentId);
                if (parentId == 0)
                {
                    // Lọc ra các danh mục gốc (ParentId is null)
                    query = query.Where(x => x.ParentId == null);
                }
                else
                {
                    // Lọc theo ParentId cụ thể
                    query = query.Where(x => x.ParentId == parentId);
                }
            }

            // Tree mode skips paging: all matches are loaded, nested, and reported as one page.
            // For example, with ParentId 5, only the direct children of 5 are loaded, and because
            // 5 itself is not loaded they all become roots with Level 0.
            if (isTreeMode)
            {
                // Trả về cấu trúc cây
                var allItems = await query.OrderBy(x => x.DisplayOrder).ThenBy(x => x.Name).Select(x => x.ToItem()).ToListAsync();

                // Populate ApprovedByUserName
                await PopulateApprovedByUserNames(allItems);

                // Parentless items, and items whose parent was filtered out by the keyword or the
                // ParentId filter, become roots.
                var treeItems = BuildTreeStructure(allItems);
                // TotalRecord counts only the top-level nodes, not every category in the tree.
                return new SmartTableResult<ExpenseCategoryItem>
                {
                    Items = treeItems,
                    TotalRecord = treeItems.Count,
                    NumberOfPages = 1
                };
            }

            // Flat mode: the paging and sorting from param are applied by the SmartTable helper.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            // Populate ApprovedByUserName
            if (result.Items.Any())
            {
                // Approver names are filled only when the page has items, which avoids an empty
                // user query.
                await PopulateApprovedByUserNames(result.Items.ToList());
            }

            return result;
        }

        /// <summary>
        /// Returns null both when the id does not exist and when the category is soft-deleted.
        /// </summary>
        public async Task<ExpenseCategoryItem?> GetByIdAsync(int id)
        {
            var entity = await _expenseCategoryRepository.Query()
                .Where(x => x.Id == id && !x.IsDeleted)
                .FirstOrDefaultAsync();

            return entity?.ToItem();
        }

        public async Task<BaseResult> CreateOrUpdateAsync(ExpenseCategoryModel model, CurrentUser currentUser)
        {

            // The result starts as Success, and each failed check below overwrites it and returns
            // at once.
            var result = new BaseResult { Result = Result.Success };

            try
            {


                // Kiểm tra mã danh mục trùng lặp
                if (!string.IsNullOrWhiteSpace(model.Code))
                {
                    // Matching excludes the record itself (Id != model.Id), so saving an unchanged
                    // code on update is allowed; soft-deleted categories do not block a code.
                    var isCodeExists = await _expenseCategoryRepository.Query()
                        .AnyAsync(x => x.Code == model.Code && x.Id != model.Id && !x.IsDeleted);

                    if (isCodeExists)
                    {
                        result.Result = Result.Invalid;
                        result.Message = $"Mã danh mục '{model.Code}' đã tồn tại";
                        return result;
                    }
                }

                // Kiểm tra tên trùng lặp
                var isNameExists = await IsNameExistsAsync(model.Name, model.Id);
                if (isNameExists)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Tên danh mục chi phí đã tồn tại";
                    return result;
                }

                // Kiểm tra ParentId có tồn tại không
                if (model.ParentId.HasValue && model.ParentId == model.Id)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Danh mục không thể là cha của chính nó";
                    return result;
                }

                if (model.ParentId.HasValue)
                {
                    var parentExists = await _expenseCategoryRepository.Query()
                        .AnyAsync(x => x.Id == model.ParentId.Value && !x.IsDeleted);
                    if (!parentExists)
                    {
                        result.Result = Result.Invalid;
                        result.Message = "Danh mục cha không tồn tại";
                        return result;
                    }

                    // Walk up from the new parent; reaching this category would form a cycle.
                    if (model.Id > 0)
                    {
                        var visited = new HashSet<int>();
                        int? ancestorId = model.ParentId;
                        // The visited set ends the walk if the existing chain already loops
                        // without reaching this category; a missing row yields a null ParentId and
                        // also ends it.
                        while (ancestorId.HasValue && visited.Add(ancestorId.Value))
                        {
                            if (ancestorId.Value == model.Id)
                            {
                                result.Result = Result.Invalid;
                                result.Message = "Danh mục cha không thể là danh mục con của chính nó";
                                return result;
                            }
                            var currentId = ancestorId.Value;
                            ancestorId = await _expenseCategoryRepository.Query()
                                .Where(x => x.Id == currentId)
                                .Select(x => x.ParentId)
                                .FirstOrDefaultAsync();
                        }
                    }
                }

                // An Id of zero or less means a new category.
                if (model.Id <= 0)
                {
                    // Tạo mới
                    var entity = model.ToEntity();
                    entity.CreatedTime = DateTimeHelper.CurrentTime();
                    entity.UpdatedTime = DateTimeHelper.CurrentTime();
                    entity.CreatedBy = currentUser.UserId;
                    entity.CreatedByUserName = currentUser.UserName;
                    entity.UpdatedBy = currentUser.UserId;
                    entity.UpdatedByUserName = currentUser.UserName;

                    await _expenseCategoryRepository.InsertAsync(entity);
                    result.Message = "Tạo danh mục chi phí thành công";
                }
                else
                {
                    // Cập nhật
                    var entity = await _expenseCategoryRepository.Query()
                        .Where(x => x.Id == model.Id && !x.IsDeleted)
                        .FirstOrDefaultAsync();

                    if (entity == null)
                    {
                        result.Result = Result.Invalid;
                        result.Message = "Không tìm thấy danh mục chi phí";
                        return result;
                    }

                    entity.Code = model.Code;
                    entity.Name = model.Name;
                    entity.Description = model.Description;
                    entity.DisplayOrder = model.DisplayOrder;
                    entity.ParentId = model.ParentId;
                    entity.ApprovedBy = model.ApprovedBy;
                    entity.AccountCode = model.AccountCode;
                    entity.UpdatedTime = DateTimeHelper.CurrentTime();
                    entity.UpdatedBy = currentUser.UserId;
                    entity.UpdatedByUserName = currentUser.UserName;

                    await _expenseCategoryRepository.UpdateAsync(entity);
                    result.Message = "Cập nhật danh mục chi phí thành công";
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = $"Lỗi hệ thống: {ex.Message}";
            }

            return result;
        }

        public async Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser)
        {
            var result = new BaseResult { Result = Result.Success };

            try
            {
                var entity = await _expenseCategoryRepository.Query()
                    .Where(x => x.Id == id && !x.IsDeleted)
                    .FirstOrDefaultAsync();

                if (entity == null)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không tìm thấy danh mục chi phí";
                    return result;
                }

                // Kiểm tra có danh mục con không
                var hasChildren = await _expenseCategoryRepository.Query()
                    .AnyAsync(x => x.ParentId == id && !x.IsDeleted);

                if (hasChildren)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Không thể xóa danh mục có danh mục con";
                    return result;
                }

                // Soft delete
                entity.IsDeleted = true;
                entity.UpdatedTime = DateTimeHelper.CurrentTime();
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _expenseCategoryRepository.UpdateAsync(entity);
                result.Message = "Xóa danh mục chi phí thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = $"Lỗi hệ thống: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Returns every live category as a flat list, ordered by DisplayOrder and then by Name.
        /// </summary>
        public async Task<List<ExpenseCategoryItem>> GetAllAsync()
        {
            var entities = await _expenseCategoryRepository.Query()
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.ToItem())
                .ToListAsync();

            return entities;
        }
        /// <summary>
        /// The comparison ignores case on both sides. The default excludeId of 0 excludes no record
        /// that has a positive id, so on creation every live category counts.
        /// </summary>
        public async Task<bool> IsNameExistsAsync(string name, int excludeId = 0)
        {
            return await _expenseCategoryRepository.Query()
                .AnyAsync(x => x.Name.ToLower() == name.ToLower() && x.Id != excludeId && !x.IsDeleted);
        }

        /// <summary>
        /// Unlike BuildTreeStructure, only categories with no ParentId become roots here, so a
        /// category whose parent is soft-deleted is not reached from any root.
        /// </summary>
        public async Task<List<ExpenseCategoryItem>> GetHierarchyAsync()
        {
            var allCategories = await _expenseCategoryRepository.Query()
                .Include(x => x.Parent)
                .Where(x => !x.IsDeleted)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.ToItem())
                .ToListAsync();

            var rootCategories = allCategories.Where(x => !x.ParentId.HasValue).ToList();
            var childCategories = allCategories.Where(x => x.ParentId.HasValue).ToList();

            // Build hierarchy
            foreach (var root in rootCategories)
            {
                BuildHierarchy(root, childCategories, 0);
            }

            return rootCategories;
        }

        public async Task<List<ExpenseCategoryItem>> GetRootCategoriesAsync()
        {
            var entities = await _expenseCategoryRepository.Query()
                .Where(x => !x.IsDeleted && x.ParentId == null)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.ToItem())
                .ToListAsync();

            return entities;
        }

        public async Task<List<ExpenseCategoryItem>> GetChildrenAsync(int parentId)
        {
            var entities = await _expenseCategoryRepository.Query()
                .Where(x => !x.IsDeleted && x.ParentId == parentId)
                .OrderBy(x => x.DisplayOrder)
                .ThenBy(x => x.Name)
                .Select(x => x.ToItem())
                .ToListAsync();

            return entities;
        }

        /// <summary>
        /// Checks only for live children and does not check whether the category itself exists;
        /// DeleteAsync performs the same child check.
        /// </summary>
        public async Task<bool> CanDeleteAsync(int id)
        {
            var hasChildren = await _expenseCategoryRepository.Query()
                .AnyAsync(x => x.ParentId == id && !x.IsDeleted);

            return !hasChildren;
        }

        /// <summary>
        /// Collects the distinct positive ApprovedBy ids, loads their user names in one query, and
        /// writes them back onto the items. Example: ApprovedBy values 3, 3, 0 and 7 query users 3
        /// and 7, and the item with 0 is left untouched.
        /// </summary>
        private async Task PopulateApprovedByUserNames(List<ExpenseCategoryItem> items)
        {
            var approvedByIds = items.Where(x => x.ApprovedBy > 0).Select(x => x.ApprovedBy).Distinct().ToList();

            if (approvedByIds.Any())
            {
                var userProjections = await _userRepository.Query()
                    .Where(u => approvedByIds.Contains(u.Id))
                    .Select(u => new { u.Id, u.UserName })
                    .ToListAsync();

                foreach (var item in items)
                {
                    if (item.ApprovedBy > 0)
                    {
                        var user = userProjections.FirstOrDefault(u => u.Id == item.ApprovedBy);
                        // An approver id with no matching user gets an empty name rather than
                        // null.
                        item.ApprovedByUserName = user?.UserName ?? "";
                    }
                }
            }
        }

        /// <summary>
        /// A parent counts as present only if it is among the loaded items, so items whose parent
        /// was filtered out become roots instead of being dropped.
        /// </summary>
        private List<ExpenseCategoryItem> BuildTreeStructure(List<ExpenseCategoryItem> allItems)
        {
            var loadedIds = new HashSet<int>(allItems.Select(x => x.Id));
            var rootItems = allItems.Where(x => !x.ParentId.HasValue || !loadedIds.Contains(x.ParentId.Value)).ToList();
            // Orphaned items stay in this list too, but nothing attaches them as children because
            // their parent id matches no loaded item.
            var childItems = allItems.Where(x => x.ParentId.HasValue).ToList();

            foreach (var root in rootItems)
            {
                BuildHierarchy(root, childItems, 0);
            }

            return rootItems;
        }

        /// <summary>
        /// Sets the depth of the parent, then recurses into each direct child before adding it.
        /// Example: A (no parent), B (parent A), C (parent B) gives A Level 0, B Level 1, C Level
        /// 2, with A.Children = [B] and B.Children = [C].
        /// </summary>
        private void BuildHierarchy(ExpenseCategoryItem parent, List<ExpenseCategoryItem> allCategories, int level)
        {
            parent.Level = level;

            // Tìm các con trực tiếp của parent
            var children = allCategories.Where(x => x.ParentId == parent.Id).ToList();

            foreach (var child in children)
            {
                BuildHierarchy(child, allCategories, level + 1);
                parent.Children.Add(child);
            }
        }
    }
}
