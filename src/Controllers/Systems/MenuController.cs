/*
 * Serves the menu administration API: each action hands its input to IMenuService and wraps
 * whatever comes back in a 200 OK, so failures reach the client as result objects rather than
 * error codes. The class-level Authorize demands a signed-in user, and all actions except
 * GetMenuList and GetAppList's siblings also demand the Founder role. GetMenuList is open to any
 * signed-in user. Write actions stamp UpdatedBy and UpdatedByUserName from the caller's claims
 * before calling the service, replacing whatever the request body carried.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class MenuController : ControllerBase
    {
        /// <summary>
        /// The only state the controller holds; every action except GetAppList goes through it.
        /// </summary>
        private readonly IMenuService _menuService;
        public MenuController(IMenuService menuService)
        {
            _menuService = menuService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            SmartTableResult<MenuItem> result = await _menuService.Search(param);
            return Ok(result);
        }

        [HttpGet("GetMenuList")]
        public async Task<IActionResult> GetMenuList(AppType appType)
        {
            CurrentUser currentUser = UserHelper.GetCurrentUser(User);

            // The user id comes from the caller's claims, not the query, so the list is built for
            // whoever is signed in; appType is the only client-chosen filter.
            List<MenuTreeItem> result = await _menuService.GetMenuList(currentUser.UserId, appType);
            return Ok(result);
        }

        [HttpGet("GetAdminTree")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetAdminTree()
        {
            // Same call GetTree makes, with the app fixed to Admin and an empty keyword.
            List<MenuTreeItem> result = await _menuService.GetTree(AppType.Admin, "");
            return Ok(result);
        }

        [HttpGet("GetTree")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetTree(AppType app, string keyword)
        {
            List<MenuTreeItem> result = await _menuService.GetTree(app, keyword);
            return Ok(result);
        }

        [HttpPut("Lock")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Lock([FromBody] MenuStatusModel model)
        {
            CurrentUser currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // Lock and UnLock differ only in the status passed here.
            BaseResult result = await _menuService.UpdateStatus(model, MenuStatus.Block);
            return Ok(result);
        }

        [HttpPut("UnLock")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> UnLock([FromBody] MenuStatusModel model)
        {
            CurrentUser currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            BaseResult result = await _menuService.UpdateStatus(model, MenuStatus.Unlock);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] MenuModel menuModel)
        {
            // Created up front so the identity guard below can fill it; on the normal path it is
            // replaced by the service's result.
            MenuResult result = new MenuResult();

            // Invalid models get a 400 with the validation errors, unlike the identity failure
            // below, which returns 200 with a Failed result.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            CurrentUser currentUser = UserHelper.GetCurrentUser(User);
            menuModel.UpdatedBy = currentUser.UserId;
            menuModel.UpdatedByUserName = currentUser.UserName;

            // Stops the save when the claims yield no positive user id or no user name, so the
            // service never receives an anonymous editor.
            if (menuModel.UpdatedBy <= 0 || string.IsNullOrEmpty(menuModel.UpdatedByUserName))
            {
                result.Result = Result.Failed;
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName} ";
                return Ok(result);
            }
            // Set after the client's values are bound, so every menu saved through this action is
            // submitted as Admin whatever the body said.
            menuModel.AppType = AppType.Admin;
            result = await _menuService.CreateOrUpdate(menuModel);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetById(int id)
        {
            MenuModel menu = await _menuService.GetById(id);
            return Ok(menu);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Delete(int id)
        {
            // The id is bound from the query string because the parameter has no FromBody
            // attribute.
            BaseResult result = await _menuService.Delete(id);
            return Ok(result);
        }

        [HttpGet("GetAppList")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> GetAppList()
        {
            // Built locally in fixed order Admin, Client, Mobile; each Id is the enum's integer
            // value and each Name its GetDescription text.
            List<BaseCategoryItem> appTypes = new List<BaseCategoryItem>();
            appTypes.Add(new BaseCategoryItem() { Id = (int)AppType.Admin, Name = AppType.Admin.GetDescription() });
            appTypes.Add(new BaseCategoryItem() { Id = (int)AppType.Client, Name = AppType.Client.GetDescription() });
            appTypes.Add(new BaseCategoryItem() { Id = (int)AppType.Mobile, Name = AppType.Mobile.GetDescription() });

            return Ok(appTypes);
        }
    }
}
