/*
 * Exposes the HTTP endpoints for leave requests: employees create, cancel and list their own
 * requests and balances, managers work a pending queue, and HR works its own queue and can search
 * everything. Each action reads the caller from the request claims with UserHelper and passes the
 * work to ILeaveService. It returns the service result wrapped in 200 OK, so a failure reported
 * inside BaseResult still arrives with status 200. The class-level Authorize requires only an
 * authenticated user. The HR queue, HR decisions and Search also require the Leave.Approve role,
 * while the manager actions carry no role attribute.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class LeaveRequestController : ControllerBase
    {
        private readonly ILeaveService _service;

        public LeaveRequestController(ILeaveService service)
        {
            _service = service;
        }

        [HttpPost("Create")]
        public async Task<IActionResult> Create([FromBody] CreateLeaveRequestModel model)
        {
            // The audit fields are overwritten from the authenticated caller, so any UpdatedBy
            // values sent in the body are discarded.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // The caller is passed alongside the stamped model, so the service receives both the
            // audit fields and the full user.
            BaseResult res = await _service.CreateLeaveRequestAsync(model, currentUser);
            return Ok(res);
        }

        [HttpPut("Cancel")]
        public async Task<IActionResult> Cancel([FromQuery] Guid id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The id comes from the query string. This action does not compare it against the
            // caller; it hands both to the service.
            BaseResult res = await _service.CancelLeaveRequestAsync(id, currentUser);
            return Ok(res);
        }

        [HttpGet("MyRequests")]
        public async Task<IActionResult> MyRequests([FromQuery] int? year)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // year is nullable here, and a missing value is passed on as null.
            var requests = await _service.GetMyLeaveRequestsAsync(currentUser.UserId, year);
            return Ok(requests);
        }

        [HttpGet("MyBalances")]
        public async Task<IActionResult> MyBalances([FromQuery] int year)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // year is a non-nullable int, so if the query string omits it, model binding leaves it
            // at 0.
            List<LeaveBalanceItem> balances = await _service.GetMyLeaveBalancesAsync(currentUser.UserId, year);
            return Ok(balances);
        }

        [HttpPost("ManagerPending")]
        public async Task<IActionResult> ManagerPending([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The caller's user id scopes this queue. Only authentication guards the action, since
            // it has no role attribute.
            SmartTableResult<LeaveRequestItem> result = await _service.GetPendingForManagerAsync(param, currentUser.UserId);
            return Ok(result);
        }

        [HttpPut("ManagerApprove")]
        public async Task<IActionResult> ManagerApprove([FromBody] LeaveApprovalModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Same stamping as Create, so the approver recorded on the model is always the
            // authenticated caller.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            BaseResult res = await _service.ManagerApproveAsync(model, currentUser);
            return Ok(res);
        }

        [HttpPut("ManagerReject")]
        public async Task<IActionResult> ManagerReject([FromBody] LeaveApprovalModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // Reject follows the same steps as approve and differs only in the service method it
            // calls.
            BaseResult res = await _service.ManagerRejectAsync(model, currentUser);
            return Ok(res);
        }

        [HttpPost("HrPending")]
        [Authorize(Roles = "Leave.Approve")]
        public async Task<IActionResult> HrPending([FromBody] SmartTableParam param)
        {
            // Unlike the manager queue, no caller id is passed, so the Leave.Approve role is the
            // only gate on what is listed.
            SmartTableResult<LeaveRequestItem> result = await _service.GetPendingForHrAsync(param);
            return Ok(result);
        }

        [HttpPut("HrApprove")]
        [Authorize(Roles = "Leave.Approve")]
        public async Task<IActionResult> HrApprove([FromBody] LeaveApprovalModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // The HR decision uses the same LeaveApprovalModel as the manager decision, stamped
            // the same way.
            BaseResult res = await _service.HrApproveAsync(model, currentUser);
            return Ok(res);
        }


        [HttpPut("HrReject")]
        [Authorize(Roles = "Leave.Approve")]
        public async Task<IActionResult> HrReject([FromBody] LeaveApprovalModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            BaseResult res = await _service.HrRejectAsync(model, currentUser);
            return Ok(res);
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Leave.Approve")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // This lists requests across all users, filtered and paged by the SmartTable
            // parameters.
            SmartTableResult<LeaveRequestItem> result = await _service.SearchAllAsync(param);
            return Ok(result);
        }
    }
}
