/*
 * Serves the menu table: filtered paged search, two tree shapes, a per-user navigation menu, and
 * create, update, delete and status changes. Every read and write goes through the one menu
 * repository, and the user service is used only to fetch a user's roles in GetMenuList. GetTree
 * returns a flat depth-first list whose labels are indented per level. GetMenuList returns
 * level-one items with nested Childs lists. CreateOrUpdate picks Create or Update by the mapped
 * entity's Id, and both of those wrap AllowRoles in commas before saving.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public class MenuService : IMenuService
    {
        /// <summary>
        /// Only data source for every method; each call builds a fresh query from it.
        /// </summary>
        private readonly IRepository<Menu> _menuRepository;
        private readonly IUserService _userService;

        public MenuService(IRepository<Menu> menuRepository, IUserService userService)
        {
            _menuRepository = menuRepository;
            _userService = userService;
        }

        /// <summary>
        /// Narrows one query by whichever filters the predicate object carries, pages and maps it,
        /// then fills ParentName for the returned page with one extra query.
        /// </summary>
        public async Task<SmartTableResult<MenuItem>> Search(SmartTableParam param)
        {
            var query = _menuRepository.Query();
            if (param.Search.PredicateObject != null)
            {
                // The member reads and casts below are bound at run time, not compile time.
                dynamic search = param.Search.PredicateObject;

                // Lọc theo tên menu
                if (search.Keyword != null)
                {
                    string keyword = search.Keyword;
                    // Both the keyword and Label are lowercased, so " Home " matches a label "My
                    // HOME page".
                    keyword = keyword.Trim().ToLower();
                    query = query.Where(x => x.Label.ToLower().Contains(keyword));
                }

                // Lọc theo ngày tạo
                if (search.CreatedStart != null && search.CreatedEnd != null)
                {
                    // Applied only when both bounds are present; one bound alone adds no date
                    // filter. Both ends of the range are inclusive.
                    var startParam = DateTimeHelper.StartOfDay((DateTimeOffset)search.CreatedStart);
                    var endParam = DateTimeHelper.EndOfDay((DateTimeOffset)search.CreatedEnd);
                    query = query.Where(x => x.CreatedTime >= startParam && x.CreatedTime <= endParam);
                }

                // Lọc theo trạng thái
                if (search.Status != null)
                {
                    var status = (MenuStatus)search.Status;
                    query = query.Where(x => x.Status == status);
                }

                // Lọc theo nền tảng
                if (search.AppType != null)
                {
                    var appType = (AppType)search.AppType;
                    query = query.Where(x => x.AppType == appType);
                }

                // Lọc theo loại menu
                if (search.MenuType != null)
                {
                    var menuType = (MenuType)search.MenuType;
                    query = query.Where(x => x.Kind == menuType);
                }

                // Lọc theo menu cha
                if (search.ParentId != null)
                {
                    int parentId = search.ParentId;
                    query = query.Where(x => x.ParentId == parentId);
                }

                // Lọc theo cấp menu
                if (search.MenuLevel != null)
                {
                    int menuLevel = search.MenuLevel;
                    query = query.Where(x => x.MenuLevel == menuLevel);
                }
            }

            // Overwrites any sort sent by the caller, so results always come in ascending
            // DisplayOrder.
            param.Sort = new Sort()
            {
                Predicate = "DisplayOrder",
                Reverse = false
            };
            var result = await query.ToSmartTableResultAsync(param, x => x.ToItem());

            if (result.Items.Count() > 0)
            {
                // One entry per page item. For example, items with ParentIds 0, 5, 5 give [0, 5,
                // 5]. A single query then loads the rows those Ids match, and the loop looks each
                // parent up in memory.
                List<int> parentIds = result.Items.Select(i => i.ParentId).ToList();
                if (parentIds.Count > 0)
                {
                    List<Menu> parentMenus = _menuRepository.Query()
                                    .Where(m => parentIds.Contains(m.Id))
                                    .ToList();
                    foreach (var item in result.Items)
                    {
                        // A ParentId of 0 means top level. A ParentId above zero whose parent row
                        // is absent leaves ParentName empty.
                        if (item.ParentId > 0)
                        {
                            Menu parentMenu = parentMenus.FirstOrDefault(p => p.Id == item.ParentId);
                            item.ParentName = parentMenu?.Label ?? "";
                        }
                        else
                        {
                            item.ParentName = "";
                        }
                    }
                }
            } 

            return result;
        }

        /// <summary>
        /// Returns the menus of one app type as a flat list. Each root is followed by its
        /// descendants, and labels are prefixed by depth.
        /// </summary>
        public async Task<List<MenuTreeItem>> GetTree(AppType appType, string keyword)
        {
            List<MenuTreeItem> result = new List<MenuTreeItem>();
            List<Menu> menus = new List<Menu>();
            var query = _menuRepository.Query().Where(m => m.AppType == appType);

            if (!string.IsNullOrEmpty(keyword))
            {
                keyword = keyword.Trim();
                // Only trimmed here, not lowercased as in Search.
                var resultSearch = await query.Where(t => t.Label.Contains(keyword)).ToListAsync();
                menus = resultSearch;
            }
            else
            {
                var resultGetAll = await query.ToListAsync();
                menus = resultGetAll;
            }
            // ParentId == 0 nodes start a branch, and with a keyword so does a match whose parent
            // did not match.
            var parentNodes = menus.Where(c => c.ParentId == 0
                                               || (!string.IsNullOrEmpty(keyword) && !menus.Any(p => p.Id == c.ParentId)))
                                   .OrderBy(c => c.DisplayOrder).ToList();
            // Each root emits itself and then its whole subtree, so roots follow DisplayOrder and
            // subtrees stay contiguous. Example: keyword "Rep" matches only "Reports" under an
            // unmatched "Admin", so "Reports" becomes a root at level 0 with no prefix.
            foreach (var item in parentNodes)
            {
                result.AddRange(GetChilds(item, menus, 0));
            }
            return result;
        }

        /// <summary>
        /// Builds the navigation tree for one user and app type, from Active menus only, starting
        /// at MenuLevel 1 and nesting children through Childs.
        /// </summary>
        public async Task<List<MenuTreeItem>> GetMenuList(int userId, AppType appType)
        {
            List<MenuTreeItem> result = new List<MenuTreeItem>();
            // AppType.None and any value whose int is above 3 return an empty list before any
            // lookup.
            if (appType == AppType.None || (int)appType > 3)
            {
                return new List<MenuTreeItem>();
            }
            var userRoles = await _userService.GetRolesAsync(userId);
            // A user with no roles gets an empty list.
            if (userRoles.Any())
            {
                // Inactive menus are dropped here, so their children are never reached either,
                // since children are found only by walking down from a kept parent.
                var allMenus = await _menuRepository.Query().Where(m => m.AppType == appType && m.Status == MenuStatus.Active).ToListAsync();
                // Role match ignores case and surrounding spaces; such a user gets every active
                // menu of the app type.
                if (userRoles.Any(r => r.ToLower().Trim() == "founder"))
                {
                    result = allMenus.Where(m => m.MenuLevel == 1)
                                     .OrderBy(m => m.DisplayOrder)
                                     .Select(m => m.ToTreeItem())
                                     .ToList();
                    foreach (var item in result)
                    {
                        item.Childs = new List<MenuTreeItem>();
                        // GetChildMenu fills item.Childs itself; the list it returns holds only
                        // item, so that list is not added to Childs.
                        GetChildMenu(item, allMenus);
                    }
                }
                else
                {
                    // Menus not passed by VisibleTo are removed before the tree is built, so a
                    // hidden parent also hides its whole subtree.
                    List<Menu> allMenuAllows = MenuAllowRoles.VisibleTo(allMenus, userRoles);
                    result = allMenuAllows.Where(m => m.MenuLevel == 1)
                                          .OrderBy(m => m.DisplayOrder)
                                          .Select(m => m.ToTreeItem())
                                          .ToList();
                    foreach (var item in result)
                    {
                        item.Childs = new List<MenuTreeItem>();
                        GetChildMenu(item, allMenuAllows);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// An entity Id above zero updates the stored row; otherwise a new row is inserted.
        /// </summary>
        public async Task<MenuResult> CreateOrUpdate(MenuModel model)
        {
            var entity = model.ToEntity();
            // The model's UpdatedBy and UpdatedByUserName are applied before the branch, for
            // creates and updates alike.
            entity = entity.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            if (entity.Id > 0)
            {
                var resultUpdate = await Update(entity);
                return resultUpdate;
            }

            var resultCreate = await Create(entity);
            return resultCreate;
        }

        /// <summary>
        /// Returns a new empty MenuModel, never null, when the Id is not positive or no row
        /// matches.
        /// </summary>
        public async Task<MenuModel> GetById(int menuId)
        {
            MenuModel result = new MenuModel();
            if (menuId <= 0)
            {
                return result;
            }

            Menu menu = await _menuRepository.Query().Where(c => c.Id == menuId).FirstOrDefaultAsync();
            if (menu == null || menu.Id <= 0)
            {
                return result;
            }

            return menu.ToModel();
        }

        /// <summary>
        /// Checks run in order: positive Id, the row exists, the row has no children. Only then is
        /// the delete attempted.
        /// </summary>
        public async Task<BaseResult> Delete(int menuId)
        {
            BaseResult result = new BaseResult();
            if (menuId <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Yêu cầu xóa menu không hợp lệ";
                return result;
            }

            var menuForUpdate = await _menuRepository.Query().Where(c => c.Id == menuId).FirstOrDefaultAsync();
            if (menuForUpdate == null || menuForUpdate.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy menu yêu càu";
                return result;
            }

            // Counts direct children only, so a subtree has to be deleted bottom-up, leaves first.
            int countChild = await _menuRepository.Query().Where(c => c.ParentId == menuId).CountAsync();
            if (countChild > 0)
            {
                result.Result = Result.Error;
                result.Message = "Menu có chứa menu con, vui lòng xóa menu con trước";
                return result;
            }

            try
            {
                menuForUpdate = menuForUpdate.UpdateCommonInt();
                var ret = await _menuRepository.DeleteAsync(menuForUpdate);
                // A non-positive count from DeleteAsync is treated as nothing deleted and reported
                // as Fail.
                if (ret <= 0)
                {
                    result.Result = Result.Fail;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are returned, not rethrown, with the full exception text as Message.
                result.Result = Result.Fail;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Changes only Status and the audit fields; every other column keeps its stored value.
        /// </summary>
        public async Task<BaseResult> UpdateStatus(MenuStatusModel model, MenuStatus newStatus)
        {
            BaseResult result = new BaseResult();
            if (model.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Yêu cầu không hợp lệ";
                return result;
            }

            var menuForUpdate = await _menuRepository.Query().Where(c => c.Id == model.Id).FirstOrDefaultAsync();
            if (menuForUpdate == null || menuForUpdate.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy menu yêu càu";
                return result;
            }

            try
            {
                menuForUpdate.Status = newStatus;
                menuForUpdate = menuForUpdate.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
                var ret = await _menuRepository.UpdateAsync(menuForUpdate);
                if (ret <= 0)
                {
                    result.Result = Result.Fail;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = ex.ToString();
            }

            return result;
        }

        #region =========Private Methods===========
        private async Task<MenuResult> Create(Menu menu)
        {
            MenuResult result = new MenuResult();
            try
            {
                // New menus always start Active, whatever the model carried.
                menu.Status = MenuStatus.Active;
                if (!string.IsNullOrEmpty(menu.AllowRoles))
                {
                    // For example, "Admin,Editor" is stored as ",Admin,Editor,". A null or empty
                    // value is stored unchanged.
                    menu.AllowRoles = "," + menu.AllowRoles + ",";
                }
                await _menuRepository.InsertAsync(menu);
                // Takes whatever Id the entity holds once InsertAsync has returned; on an
                // exception the Id is reset to 0.
                result.Id = menu.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = ex.ToString();
                result.Id = 0;
            }

            return result;
        }

        /// <summary>
        /// Loads the stored row and copies the editable fields onto it. Status and any field not
        /// listed keep their stored values.
        /// </summary>
        private async Task<MenuResult> Update(Menu menu)
        {
            MenuResult result = new MenuResult() { Result = Result.Success };
            var menuForUpdate = await _menuRepository.Query().Where(c => c.Id == menu.Id).FirstOrDefaultAsync();
            if (menuForUpdate == null || menu.Id <= 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy menu yêu cầu!";
                return result;
            }

            try
            {
                menuForUpdate.Label = menu.Label;
                menuForUpdate.Kind = menu.Kind;
                menuForUpdate.ParentId = menu.ParentId;
                menuForUpdate.IconClass = menu.IconClass;
                menuForUpdate.Url = menu.Url;
                menuForUpdate.AppType = menu.AppType;
                menuForUpdate.MenuLevel = menu.MenuLevel;
                menuForUpdate.DisplayOrder = menu.DisplayOrder;
                menuForUpdate.AllowRoles = menu.AllowRoles;
                if (!string.IsNullOrEmpty(menuForUpdate.AllowRoles))
                {
                    // Wrapped the same way as in Create, so the incoming value gets outer commas
                    // added on every save.
                    menuForUpdate.AllowRoles = "," + menuForUpdate.AllowRoles + ",";
                }
                // Result stays Success whatever UpdateAsync returns; only an exception turns it
                // into Fail.
                await _menuRepository.UpdateAsync(menuForUpdate);
                result.Id = menuForUpdate.Id;
            }
            catch (Exception ex)
            {
                result.Result = Result.Fail;
                result.Message = ex.ToString();
            }

            return result;
        }

        /// <summary>
        /// Fills menuTreeItem.Childs recursively with children in DisplayOrder and returns a
        /// one-item list holding menuTreeItem itself. That is why each recursive result added to
        /// Childs is just that child, with its own subtree attached.
        /// </summary>
        private List<MenuTreeItem> GetChildMenu(MenuTreeItem menuTreeItem, List<Menu> menus)
        {
            List<MenuTreeItem> results = new List<MenuTreeItem>();

            MenuTreeItem menu = menuTreeItem;
            results.Add(menu);

            var children = menus.Where(c => c.ParentId == menuTreeItem.Id).OrderBy(m => m.DisplayOrder).Select(m => m.ToTreeItem()).ToList();
            if (children.Any())
            {
                // Childs is replaced only when children exist; otherwise the caller's list stays
                // as it was.
                menuTreeItem.Childs = new List<MenuTreeItem>();
                foreach (var item in children)
                {
                    menuTreeItem.Childs.AddRange(GetChildMenu(item, menus));
                }
            }
            return results;
        }

        /// <summary>
        /// Flattens a menu and its descendants depth-first into new tree items that carry only Id
        /// and a depth-prefixed Label.
        /// </summary>
        private List<MenuTreeItem> GetChilds(Menu menu, List<Menu> menus, int level)
        {
            List<MenuTreeItem> results = new List<MenuTreeItem>();

            MenuTreeItem menuResult = new MenuTreeItem()
            {
                Id = menu.Id,
                Label = menu.Label,
            };
            if (level > 0)
            {
                string prefix = "";
                // Level 2, for example, gives "|---|---" before the label.
                for (int i = 0; i < level; i++)
                {
                    prefix += "|---";
                }
                menuResult.Label = prefix + menuResult.Label;
            }

            results.Add(menuResult);
            var children = menus.Where(c => c.ParentId == menu.Id).OrderBy(m => m.DisplayOrder);
            if (children.Any())
            {
                // Incremented once before the loop, so all siblings share one depth.
                level++;
                foreach (var childMenu in children)
                {
                    results.AddRange(GetChilds(childMenu, menus, level));
                }
            }

            return results;
        }
        #endregion
    }
}
