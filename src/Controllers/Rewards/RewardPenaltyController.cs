/*
 * Exposes HTTP endpoints under api/RewardPenalty for reward and penalty tickets: search, lookup by
 * id, manual creation, creation from a cashier violation, and the approve, reject, cancel, forgive
 * and delete operations, each forwarded to the injected IRewardPenaltyService. Every action except
 * Search and GetById checks its route id or body, then resolves the caller from the request
 * principal and passes the caller to the service. Lookups map null to 404; other calls map
 * Result.Success to 200 and any other result to 400 with the result as body. Exceptions caught by
 * an action become 500 with the exception message. Three small request classes define the JSON
 * bodies for Cancel, Forgive and CreateFromCashier.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Soldevel.BackEnd.Infrastructures.Services.Rewards;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Rewards
{
    /// <summary>
    /// Routes resolve to api/RewardPenalty; the class-level Authorize requires an authenticated
    /// caller, and each action's Roles attribute adds a role check that must also pass.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class RewardPenaltyController : ControllerBase
    {
        private readonly IRewardPenaltyService _rewardPenaltyService;

        /// <summary>
        /// The injected service is kept in a readonly field that every action below calls.
        /// </summary>
        public RewardPenaltyController(IRewardPenaltyService rewardPenaltyService)
        {
            _rewardPenaltyService = rewardPenaltyService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "RewardPenalty.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // There is no try block here, so a service exception leaves the action uncaught, and
            // any result is returned as 200.
            var result = await _rewardPenaltyService.Search(param);
            return Ok(result);
        }

        /// <summary>
        /// The lookup route is the bare id, so GET api/RewardPenalty/5 reaches this action; ids of
        /// zero or below return 400 before the service is called.
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "RewardPenalty.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            try
            {
                var result = await _rewardPenaltyService.GetById(id);
                // Null from the service means no ticket has that id, which maps to 404.
                if (result == null)
                    return NotFound("Không tìm thấy phiếu");

                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception's message is appended to the fixed prefix and sent as the 500
                // body; every try block in this controller ends the same way.
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("Manual")]
        [Authorize(Roles = "RewardPenalty.Manual")]
        public async Task<IActionResult> CreateManual([FromBody] RewardPenaltyTicketModel model)
        {
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // The caller is resolved outside the try block, so a null user or a UserId of zero or
            // below yields 400, and an exception thrown during the lookup is not converted to 500
            // here.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _rewardPenaltyService.CreateManual(model, currentUser);
                // Only Result.Success maps to 200; any other value becomes 400, with the full
                // result object so the client sees the service's outcome.
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("Approve/{id}")]
        [Authorize(Roles = "RewardPenalty.Approve")]
        public async Task<IActionResult> Approve(int id)
        {
            // The id is checked before the caller, so an invalid id returns the id message even
            // when the user cannot be resolved.
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // Approve and Reject take no body; only the route id and the caller reach the
                // service.
                var result = await _rewardPenaltyService.Approve(id, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("Reject/{id}")]
        [Authorize(Roles = "RewardPenalty.Reject")]
        public async Task<IActionResult> Reject(int id)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _rewardPenaltyService.Reject(id, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// The ticket id comes from the route and the reason from the JSON body.
        /// </summary>
        [HttpPost("Cancel/{id}")]
        [Authorize(Roles = "RewardPenalty.Cancel")]
        public async Task<IActionResult> Cancel(int id, [FromBody] CancelTicketRequest request)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            // Reason defaults to an empty string in CancelTicketRequest, so a body that omits it
            // or sends only spaces fails here with 400 before the caller is looked up.
            if (string.IsNullOrWhiteSpace(request.Reason))
                return BadRequest("Lý do gỡ không được để trống");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _rewardPenaltyService.Cancel(id, request.Reason, currentUser);
                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires the same RewardPenalty.Manual role as CreateManual, so any caller allowed to
        /// create manual tickets can also use this route.
        /// </summary>
        [HttpPost("CreateFromCashier")]
        [Authorize(Roles = "RewardPenalty.Manual")]
        public async Task<IActionResult> CreateFromCashier([FromBody] CreateFromCashierRequest request)
        {
            // request.UserId names the person the ticket is for and is separate from the caller
            // resolved below; a body with userId 0 is rejected with 400.
            if (request.UserId <= 0)
                return BadRequest("UserId không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // A null Note is replaced by an empty string, so the service receives an empty
                // note instead of null.
                var result = await _rewardPenaltyService.CreateFromCashierViolation(
                    request.UserId,
                    request.Note ?? "",
                    currentUser
                );

                if (result.Result == Lada.Framework.DTO.Result.Success)
                    return Ok(result);

                return BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpPost("Forgive/{id}")]
        [Authorize(Roles = "RewardPenalty.Forgive")]
        public async Task<IActionResult> Forgive(int id, [FromBody] ForgiveTicketRequest request)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            // With the null-conditional, a missing body also lands in this 400 branch instead of
            // throwing; after this check, request and its Reason are both non-null.
            if (string.IsNullOrWhiteSpace(request?.Reason))
                return BadRequest("Lý do tha thứ không được để trống");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                var result = await _rewardPenaltyService.Forgive(id, request.Reason, currentUser);
                // Same outcome mapping as the other actions, written as a single conditional
                // expression.
                return result.Result == Lada.Framework.DTO.Result.Success
                    ? Ok(result)
                    : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }

        [HttpDelete("Delete/{id}")]
        [Authorize(Roles = "RewardPenalty.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            if (id <= 0)
                return BadRequest("ID không hợp lệ");

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            try
            {
                // Delete gets the caller as well as the id, the same way the other changing
                // operations do.
                var result = await _rewardPenaltyService.Delete(id, currentUser);
                return result.Result == Lada.Framework.DTO.Result.Success
                    ? Ok(result)
                    : BadRequest(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, "Lỗi hệ thống: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Reason starts as an empty string, so an omitted property reaches the whitespace check as
    /// empty rather than null.
    /// </summary>
    public class CancelTicketRequest
    {
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// Reason starts as an empty string, and Forgive rejects it with 400 while it is empty or
    /// whitespace.
    /// </summary>
    public class ForgiveTicketRequest
    {
        public string Reason { get; set; } = "";
    }

    /// <summary>
    /// UserId is 0 when omitted, which the action rejects; Note is optional, and the action
    /// substitutes an empty string for null.
    /// </summary>
    public class CreateFromCashierRequest
    {
        public int UserId { get; set; }
        public string? Note { get; set; }
    }
}
