/*
 * Declares menu administration: paged search, a keyword-filtered tree per AppType, a per-user
 * navigation list, create-or-update, lookup, delete and status change, all keyed by integer menu
 * id.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;

namespace Soldevel.BackEnd.Infrastructures.Services.Categories
{
    public interface IMenuService
    {
        public Task<SmartTableResult<MenuItem>> Search(SmartTableParam param);
        /// <summary>
        /// Takes no user id, unlike GetMenuList below, so it returns the tree without a per-user
        /// filter.
        /// </summary>
        public Task<List<MenuTreeItem>> GetTree(AppType appType, string keyword);
        /// <summary>
        /// Danh sách menu cho nav theo quyền user + 2 cấp menu.
        /// </summary>
        public Task<List<MenuTreeItem>> GetMenuList(int userId, AppType appType);
        Task<MenuResult> CreateOrUpdate(MenuModel model);
        Task<MenuModel> GetById(int menuId);
        Task<BaseResult> Delete(int menuId);
        /// <summary>
        /// The target status is passed apart from the model, so one MenuStatusModel shape serves
        /// each status change.
        /// </summary>
        Task<BaseResult> UpdateStatus(MenuStatusModel model, MenuStatus newStatus);
    }
}
