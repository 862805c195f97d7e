/*
 * Serves the driver app's account endpoints: sign-in, token refresh, password change, profile
 * update, attendance punches and the caller's own payroll report. Each authenticated action first
 * builds the caller from the request's claims with UserHelper.GetCurrentUser, returns 400 if none
 * is found, and writes that identity into the incoming model before passing it to a service. Every
 * service call is wrapped so that any exception becomes a 500 response with a fixed Vietnamese
 * message, and the exception itself is discarded. The controller keeps no state between requests
 * beyond its injected services.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Accounts;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Users;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace Soldevel.BackEnd.Controllers.DriverApp
{
    /// <summary>
    /// Every action requires an authenticated caller except Login and RefreshToken, which override
    /// the class-level Authorize with AllowAnonymous.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverProfileController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly IAttendanceService _attendanceService;
        private readonly IDriverReportService _driverReportService;
        public DriverProfileController(IUserService userService,
            IAttendanceService attendanceService,
            IDriverReportService driverReportService)
        {
            _userService = userService;
            _attendanceService = attendanceService;
            _driverReportService = driverReportService;
        }

        [HttpPost("Login")]
        [AllowAnonymous]
        [EnableRateLimiting("login")]
        public async Task<IActionResult> Login([FromBody] LoginModel model)
        {
            try
            {
                var result = await _userService.Login(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Every failure here gives the same generic 500 message, so the client cannot tell
                // which step of sign-in failed.
                return StatusCode(500, "Đã xảy ra lỗi khi đăng nhập");
            }
        }

        [HttpPost("ChangePassword")]
        public async Task<IActionResult> ChangePassword([FromBody] ChangePasswordModel model)
        {
            var user = UserHelper.GetCurrentUser(User);

            // A missing caller gives 400 here rather than 401.
            if (user == null)
            {
                return BadRequest("Không có người dùng");
            }

            // Overwrites any UserId sent in the body, so the password change is always applied to
            // the caller's own account.
            model.UserId = user.UserId;
            try
            {
                var result = await _userService.ChangePassword(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi đổi mật khẩu");
            }
        }

        /// <summary>
        /// AllowAnonymous: the refresh token and its DeviceId identify the caller, so a driver can
        /// renew after the access token has expired.
        /// </summary>
        [HttpPost("RefreshToken")]
        [AllowAnonymous]
        public async Task<IActionResult> RefreshToken([FromBody] RefreshTokenModel model)
        {
            try
            {
                // The refresh token and the device id are passed together, so the service can
                // check the token against the device it was issued for.
                var result = await _userService.RefreshToken(model.RefreshToken, model.DeviceId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi gia hạn đăng nhập");
            }
        }

        [HttpPost("UpdateProfile")]
        public async Task<IActionResult> UpdateProfile([FromBody] StaffModel model)
        {
            var user = UserHelper.GetCurrentUser(User);

            if (user == null)
            {
                return BadRequest("Không có người dùng");
            }
            // Id is forced to the caller's UserId, so the staff record sent to UpdateStaff is
            // always the caller's own, and the audit fields name the caller as the editor.
            model.Id = user.UserId;
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            try
            {
                var result = await _userService.UpdateStaff(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi cập nhật thông tin");
            }
        }

        [HttpPost("Attendance")]
        public async Task<IActionResult> Attendance([FromForm] CheckInOutModel model)
        {
            var user = UserHelper.GetCurrentUser(User);

            if (user == null)
            {
                return BadRequest("Không có người dùng");
            }

            // The punch is stamped with the caller's id from the claims, so a form field cannot
            // record attendance for another user.
            model.UserId = user.UserId;
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;

            try
            {
                var result = await _attendanceService.PunchAsync(model);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi chấm công");
            }
        }

        [HttpPost("Payroll")]
        public async Task<IActionResult> GetPayroll([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user == null)
            {
                return BadRequest("Không có người dùng");
            }

            try
            {
                // The report is always scoped to the caller's UserId: it replaces the filter's
                // DriverIds, so the paging and filter parameters cannot select another driver (a
                // request without a filter object has no dates, and so no rows).
                if (param.Search?.PredicateObject is Newtonsoft.Json.Linq.JObject filter)
                {
                    filter["DriverIds"] = new Newtonsoft.Json.Linq.JArray(user.UserId);
                }
                // The caller's UserId is also passed directly, alongside the rewritten filter.
                var result = await _driverReportService.GetDriverProductivityReportByDateAsync(param, user.UserId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi lấy thông tin bảng lương");
            }
        }

    }
}
