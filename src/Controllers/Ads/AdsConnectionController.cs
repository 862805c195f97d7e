/*
 * Serves the HTTP API for ads platform connections under api/ads/connection. It covers searching,
 * reading, saving and deleting connection records, reporting platform capabilities, getting an
 * authorization URL, handling the platform's callback, and testing a saved connection. Apart from
 * the callback, each action forwards to IAdsConnectionService and turns exceptions into 400 with
 * the exception message. Authorization takes two steps: GetAuthorizationUrl returns the service's
 * result for a connection id, and OAuthCallback later receives code and state anonymously and
 * passes them to the service.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ads
{
    /// <summary>
    /// The class-level Authorize requires sign-in for every action except OAuthCallback, which opts
    /// out with AllowAnonymous. A comma-separated role list accepts any one of the named roles.
    /// </summary>
    [Route("api/ads/connection")]
    [ApiController]
    [Authorize]
    public class AdsConnectionController : ControllerBase
    {
        private readonly IAdsConnectionService _connectionService;

        public AdsConnectionController(IAdsConnectionService connectionService)
        {
            _connectionService = connectionService;
        }

        [HttpPost("search")]
        [Authorize(Roles = "Ads.Connection,Ads.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            try
            {
                var data = await _connectionService.SearchAsync(param);
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpGet("{id:int}")]
        [Authorize(Roles = "Ads.Connection")]
        public async Task<IActionResult> GetById(int id)
        {
            try
            {
                var data = await _connectionService.GetByIdAsync(id);
                // A null result means there is no connection with that id, and it becomes 404 with
                // a fixed message.
                if (data == null)
                {
                    return NotFound(new { message = "Không tìm thấy kết nối." });
                }
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// The int route value is cast directly to AdsPlatform to get one platform's capabilities,
        /// while GetAllCapabilities below takes no platform. Both actions are synchronous because
        /// the service methods return plain values.
        /// </summary>
        [HttpGet("capabilities/{platform:int}")]
        [Authorize(Roles = "Ads.Connection,Ads.Search")]
        public IActionResult GetCapabilities(int platform)
        {
            try
            {
                var data = _connectionService.GetCapabilities((AdsPlatform)platform);
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpGet("capabilities")]
        [Authorize(Roles = "Ads.Connection,Ads.Search")]
        public IActionResult GetAllCapabilities()
        {
            try
            {
                var data = _connectionService.GetAllCapabilities();
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpPost("create-or-update")]
        [Authorize(Roles = "Ads.Connection")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] AdsConnectionModel model)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var data = await _connectionService.CreateOrUpdateAsync(model, user.UserId, user.UserName);

                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpDelete("{id:int}")]
        [Authorize(Roles = "Ads.Connection")]
        public async Task<IActionResult> Delete(int id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _connectionService.DeleteAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        [HttpGet("{id:int}/authorization-url")]
        [Authorize(Roles = "Ads.Connection")]
        public async Task<IActionResult> GetAuthorizationUrl(int id)
        {
            try
            {
                var result = await _connectionService.GetAuthorizationUrlAsync(id);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }

        /// <summary>
        /// Điểm trả về từ nền tảng sau khi cấp quyền; không đòi đăng nhập.
        /// </summary>
        [HttpGet("oauth-callback")]
        [AllowAnonymous]
        public async Task<IActionResult> OAuthCallback(
            [FromQuery] string code, [FromQuery] string state, [FromQuery] string error)
        {
            // A non-empty error query value returns before the service is called, and the
            // platform's error text is appended to a fixed message.
            if (!string.IsNullOrEmpty(error))
            {
                return Ok(new { success = false, message = "Nền tảng từ chối cấp quyền: " + error });
            }
            try
            {
                // A null code or state is replaced by an empty string before it reaches the
                // service, and the third argument is passed as null.
                var result = await _connectionService
                    .HandleOAuthCallbackAsync(code ?? string.Empty, state ?? string.Empty, null);
                // The callback always answers 200, even when the service fails or throws. It
                // reports the outcome through success, which is true only when the service result
                // equals Result.Success.
                return Ok(new
                {
                    success = result.Result == Lada.Framework.DTO.Result.Success,
                    message = result.Message
                });
            }
            catch (Exception e)
            {
                return Ok(new { success = false, message = e.Message });
            }
        }

        /// <summary>
        /// Tests the saved connection with the given id and passes the caller's id and name, as the
        /// write actions do.
        /// </summary>
        [HttpPost("{id:int}/test")]
        [Authorize(Roles = "Ads.Connection")]
        public async Task<IActionResult> TestConnection(int id)
        {
            try
            {
                var user = UserHelper.GetCurrentUser(this.User);
                var result = await _connectionService.TestConnectionAsync(id, user.UserId, user.UserName);
                return Ok(result);
            }
            catch (Exception e)
            {
                return BadRequest(new { message = e.Message });
            }
        }
    }
}
