/*
 * Serves two leave resources from one controller: leave types under LeaveType/ and balances under
 * Balance/. Both share the LeaveConfig roles, and every call goes to ILeaveConfigService with its
 * result returned as 200. Saves stamp the caller's id and name on the model first.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class LeaveConfigController : ControllerBase
    {
        private readonly ILeaveConfigService _service;

        public LeaveConfigController(ILeaveConfigService service)
        {
            _service = service;
        }

        [HttpPost("LeaveType/Search")]
        [Authorize(Roles = "LeaveConfig.Search")]
        public async Task<IActionResult> SearchLeaveTypes([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchLeaveTypesAsync(param);
            return Ok(result);
        }

        [HttpPost("LeaveType/CreateOrUpdate")]
        [Authorize(Roles = "LeaveConfig.Create")]
        public async Task<IActionResult> CreateOrUpdateLeaveType([FromBody] LeaveTypeModel model)
        {
            // CreateOrUpdateLeaveTypeAsync receives both new and existing types, and
            // LeaveConfig.Create alone is required for either.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var result = await _service.CreateOrUpdateLeaveTypeAsync(model);
            return Ok(result);
        }

        [HttpPost("LeaveType/Delete")]
        [Authorize(Roles = "LeaveConfig.Delete")]
        public async Task<IActionResult> DeleteLeaveType([FromQuery] Guid id)
        {
            // The id comes from the query string on a POST rather than from an HTTP DELETE route.
            var result = await _service.DeleteLeaveTypeAsync(id);
            return Ok(result);
        }

        /// <summary>
        /// There is no role attribute, so any authenticated user can read the active leave types.
        /// </summary>
        [HttpGet("LeaveType/Active")]
        public async Task<IActionResult> GetActiveLeaveTypes()
        {
            var result = await _service.GetActiveLeaveTypesAsync();
            return Ok(result);
        }

        [HttpPost("Balance/Search")]
        [Authorize(Roles = "LeaveConfig.Search")]
        public async Task<IActionResult> SearchBalances([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchBalancesAsync(param);
            return Ok(result);
        }

        [HttpPost("Balance/CreateOrUpdate")]
        [Authorize(Roles = "LeaveConfig.Create")]
        public async Task<IActionResult> CreateOrUpdateBalance([FromBody] LeaveBalanceAdjustModel model)
        {
            // Client-sent UpdatedBy values are replaced by the signed-in user before the
            // adjustment reaches CreateOrUpdateBalanceAsync.
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            var result = await _service.CreateOrUpdateBalanceAsync(model);
            return Ok(result);
        }
    }
}
