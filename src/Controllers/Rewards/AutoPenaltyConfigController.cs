/*
 * Exposes HTTP endpoints under api/AutoPenaltyConfig that read and change auto-penalty
 * configuration records by forwarding each request to the injected IAutoPenaltyConfigService. Most
 * actions first check their own inputs (model state, a positive id, a caller with a positive
 * UserId), then make one service call and map its outcome to a status code. A null lookup gives
 * 404, a result other than Success gives 400 with the service's result as body, and an exception
 * caught by the action gives 500. PauseRequest carries the JSON body of the pause toggle.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Soldevel.BackEnd.Infrastructures.Services.Rewards;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Rewards
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, giving
    /// api/AutoPenaltyConfig; the class-level Authorize requires an authenticated caller, and each
    /// action's Roles attribute adds a role check that must also pass.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class AutoPenaltyConfigController : ControllerBase
    {
        private readonly IAutoPenaltyConfigService _configService;

        /// <summary>
        /// The service is supplied by dependency injection and kept in a readonly field that every
        /// action below calls.
        /// </summary>
        public AutoPenaltyConfigController(IAutoPenaltyConfigService configService)
        {
            _configService = configService;
        }

        [HttpGet]
        [Authorize(Roles = "AutoPenaltyConfig.GetCurrentConfig")]
        public async Task<IActionResult> GetCurrentConfig()
        {
            try
            {
                var result = await _configService.GetCurrentConfig();
                // Null from the service means there is no configuration to return, which maps to
                // 404 rather than an empty 200.
                if (result == null)
                    return NotFound("Chưa có cấu hình nào");

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception's message is appended to the fixed prefix and sent as the 500
                // body; every try block in this controller ends the same way.
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPut]
        [Authorize(Roles = "AutoPenaltyConfig.UpdateConfig")]
        public async Task<IActionResult> UpdateConfig([FromBody] AutoPenaltyConfigModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The caller is resolved from the request's User principal outside the try block, so a
            // null user or a UserId of zero or below yields 400, and an exception thrown here is
            // not turned into 500 by this action.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _configService.UpdateConfig(model, currentUser);
                // Only Result.Success maps to 200; any other result value becomes 400, with the
                // whole result object as body so the client still sees the service's outcome.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPut("Pause")]
        [Authorize(Roles = "AutoPenaltyConfig.TogglePause")]
        public async Task<IActionResult> TogglePause([FromBody] PauseRequest request)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // IsPaused is false when the JSON body omits it, and PauseReason may be null; both
                // are forwarded unchanged with the caller, and this action has no model-state
                // check.
                var result = await _configService.TogglePause(request.IsPaused, request.PauseReason, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("Search")]
        [Authorize(Roles = "AutoPenaltyConfig.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // There is no try block here, so an exception from the service leaves the action
            // uncaught, and any result is returned as 200.
            var result = await _configService.Search(param);
            return Ok(result);
        }

        [HttpGet("GetById/{id}")]
        [Authorize(Roles = "AutoPenaltyConfig.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // Ids of zero or below are rejected before any service call; for example, GET
            // api/AutoPenaltyConfig/GetById/0 returns 400.
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            try
            {
                var result = await _configService.GetById(id);
                if (result == null)
                    return NotFound("Không tìm thấy cấu hình");

                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "AutoPenaltyConfig.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] AutoPenaltyConfigModel model)
        {
            // Takes the same model and runs the same checks as UpdateConfig, but is reached by
            // POST api/AutoPenaltyConfig/CreateOrUpdate instead of PUT on the root route.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _configService.CreateOrUpdate(model, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "AutoPenaltyConfig.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            // The id check runs before the user lookup, so an invalid id returns the id message
            // even when the caller cannot be resolved.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _configService.Delete(id, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// JSON body for PUT api/AutoPenaltyConfig/Pause; both properties are passed straight to the
    /// service's TogglePause.
    /// </summary>
    public class PauseRequest
    {
        public bool IsPaused { get; set; }
        public string? PauseReason { get; set; }
    }
}
