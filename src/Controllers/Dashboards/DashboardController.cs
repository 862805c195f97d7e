/*
 * Serves the signed-in user's personal dashboard over HTTP: the widget library, the saved layout,
 * adding and removing widgets, their settings and their data. Each action reads the caller from
 * the request's claims through UserHelper.GetCurrentUser and passes that identity, with the body
 * or route id, to IDashboardService, which does all the work. The controller keeps no state
 * between calls. No action takes a user id from the client, so the token alone sets whose
 * dashboard a call touches.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Dashboards;
using Soldevel.BackEnd.Infrastructures.Services.Dashboards;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Dashboards
{
    /// <summary>
    /// The class and every action carry Authorize without roles, so any authenticated user can call
    /// every action here.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DashboardController : ControllerBase
    {
        private readonly IDashboardService _dashboardService;

        public DashboardController(IDashboardService dashboardService)
        {
            _dashboardService = dashboardService;
        }

        /// <summary>
        /// Lấy danh sách thư viện widget
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetWidgetLibrary")]
        [Authorize]
        public async Task<IActionResult> GetWidgetLibrary()
        {
            var user = UserHelper.GetCurrentUser(User);
            // Only the user id is passed here; every other action also passes the user name.
            var result = await _dashboardService.GetWidgetLibrary(user.UserId);
            return Ok(result);
        }

        /// <summary>
        /// Lấy layout của user hiện tại
        /// </summary>
        /// <returns></returns>
        [HttpGet("GetLayout")]
        [Authorize]
        public async Task<IActionResult> GetLayout()
        {
            var user = UserHelper.GetCurrentUser(User);
            // The service result is returned with Ok as it is, with no not-found branch.
            var result = await _dashboardService.GetLayout(user.UserId, user.UserName);
            return Ok(result);
        }

        /// <summary>
        /// Lưu layout của user hiện tại
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("SaveLayout")]
        [Authorize]
        public async Task<IActionResult> SaveLayout([FromBody] SaveLayoutModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dashboardService.SaveLayout(user.UserId, user.UserName, model);
            return Ok(result);
        }

        /// <summary>
        /// Thêm widget vào trang chủ
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("AddWidget")]
        [Authorize]
        public async Task<IActionResult> AddWidget([FromBody] AddWidgetModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dashboardService.AddWidget(user.UserId, user.UserName, model);
            return Ok(result);
        }

        /// <summary>
        /// Xóa widget khỏi trang chủ
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpPost("RemoveWidget/{id}")]
        [Authorize]
        public async Task<IActionResult> RemoveWidget(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            // The widget id comes from the route, and the removal is a POST rather than a DELETE;
            // the caller's identity goes with it.
            var result = await _dashboardService.RemoveWidget(user.UserId, user.UserName, id);
            return Ok(result);
        }

        /// <summary>
        /// Cập nhật settings của widget
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        [HttpPost("UpdateWidgetSettings")]
        [Authorize]
        public async Task<IActionResult> UpdateWidgetSettings([FromBody] UpdateWidgetSettingsModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            var result = await _dashboardService.UpdateWidgetSettings(user.UserId, user.UserName, model);
            return Ok(result);
        }

        /// <summary>
        /// Lấy data cho widget
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpGet("GetWidgetData/{id}")]
        [Authorize]
        public async Task<IActionResult> GetWidgetData(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            // The caller's identity is passed with the widget id, so the service can tie the
            // widget to this user's dashboard.
            var result = await _dashboardService.GetWidgetData(user.UserId, user.UserName, id);
            return Ok(result);
        }
    }
}
