/*
 * Exposes HTTP endpoints to search, read, save and delete application configuration entries and to
 * reload their cache. Each action delegates to IAppConfigManagementService and returns its result
 * as 200. The class-level Authorize requires a signed-in user, and every action also requires its
 * own role, so a caller needs both. CreateOrUpdate is the only action that checks input itself: it
 * validates the model and stamps the editing user from the token before calling the service.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.AppConfig;
using Soldevel.BackEnd.Infrastructures.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    /// <summary>
    /// Controller Quản lý cấu hình hệ thống (AppConfig)
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AppConfigController : ControllerBase
    {
        /// <summary>
        /// Every action goes through this service; the controller keeps no other state between
        /// calls.
        /// </summary>
        private readonly IAppConfigManagementService _appConfigService;

        /// <summary>
        /// Constructor
        /// </summary>
        public AppConfigController(IAppConfigManagementService appConfigService)
        {
            _appConfigService = appConfigService;
        }

        /// <summary>
        /// Tìm kiếm cấu hình với phân trang
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "AppConfig.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _appConfigService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// Lấy cấu hình theo Id (dùng cho chỉnh sửa)
        /// </summary>
        [HttpGet("GetById")]
        [Authorize(Roles = "AppConfig.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _appConfigService.GetById(id);
            // A missing entry yields 404 with a message. Delete, by contrast, passes whatever the
            // service reports straight through as 200.
            if (result == null)
            {
                return NotFound("Không tìm thấy cấu hình");
            }
            return Ok(result);
        }

        /// <summary>
        /// Tạo mới hoặc cập nhật cấu hình
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "AppConfig.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CreateAppConfigModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The audit fields are overwritten from the caller's claims, so any UpdatedBy or
            // UpdatedByUserName sent in the body is ignored.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            // A token without a positive user id or a user name stops the save with 400 before the
            // service is called.
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _appConfigService.CreateOrUpdate(model);
            return Ok(result);
        }

        /// <summary>
        /// Xóa cấu hình
        /// </summary>
        [HttpDelete("Delete")]
        [Authorize(Roles = "AppConfig.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var result = await _appConfigService.Delete(id);
            return Ok(result);
        }

        /// <summary>
        /// Reload cache cấu hình
        /// </summary>
        [HttpPost("ReloadCache")]
        [Authorize(Roles = "AppConfig.Manage")]
        public async Task<IActionResult> ReloadCache()
        {
            // This action is guarded by the shared AppConfig.Manage role instead of a role named
            // after the action like the others.
            var result = await _appConfigService.ReloadCache();
            return Ok(result);
        }

    }
}
