/*
 * Serves the admin side of the widget catalogue: searching, reading, creating or updating,
 * deleting and changing the status of widget definitions, plus a list of permission options for a
 * dropdown. Each action is guarded by its own role, named WidgetAdmin followed by the action. Each
 * action hands its input to IWidgetAdminService and returns the service result with Ok. Writes
 * pass the caller's user id and name, read from the token's claims, as separate arguments instead
 * of setting them on the model.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Soldevel.BackEnd.Infrastructures.Services.Dashboards;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Dashboards
{
    /// <summary>
    /// Class-level Authorize requires a signed-in user, and the role on each action narrows access
    /// further; a call must pass both.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class WidgetAdminController : ControllerBase
    {
        private readonly IWidgetAdminService _widgetAdminService;

        public WidgetAdminController(IWidgetAdminService widgetAdminService)
        {
            _widgetAdminService = widgetAdminService;
        }

        /// <summary>
        /// Tìm kiếm widget
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        [HttpPost("Search")]
        [Authorize(Roles = "WidgetAdmin.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // The SmartTableParam from the body goes on unchanged, so the service reads paging,
            // sorting and filters.
            var result = await _widgetAdminService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy chi tiết widget
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "WidgetAdmin.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // No not-found branch here; whatever the service returns is sent back with Ok.
            var result = await _widgetAdminService.GetById(id);
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật widget
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "WidgetAdmin.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] WidgetAdminModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            // The service decides from the model whether this creates or updates, and the acting
            // user travels as separate arguments.
            var result = await _widgetAdminService.CreateOrUpdate(model, user.UserId, user.UserName);
            return Ok(result);
        }

        /// <summary>
        /// Xóa widget
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "WidgetAdmin.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _widgetAdminService.Delete(id, user.UserId, user.UserName);
            return Ok(result);
        }

        /// <summary>
        /// Đổi trạng thái widget
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost("ChangeStatus/{id}")]
        [Authorize(Roles = "WidgetAdmin.ChangeStatus")]
        public async Task<IActionResult> ChangeStatus(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            // Only the id is sent, so the service, not the client, chooses the new status.
            var result = await _widgetAdminService.ChangeStatus(id, user.UserId, user.UserName);
            return Ok(result);
        }

        /// <summary>
        /// Lấy danh sách quyền (options cho dropdown)
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetPermissionOptions")]
        [Authorize(Roles = "WidgetAdmin.GetPermissionOptions")]
        public async Task<IActionResult> GetPermissionOptions()
        {
            var result = await _widgetAdminService.GetPermissionOptions();
            return Ok(result);
        }
    }
}
