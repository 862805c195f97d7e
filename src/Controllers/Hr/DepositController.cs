/*
 * Exposes deposit endpoints for recording salary advances and refunds for an employee, reading one
 * employee's history and balance, and searching all deposits. Create and search require their
 * roles, while history and balance are open to any authenticated user but gated in code by
 * CanViewDeposit, which allows privileged roles or the employee reading their own id. On creation
 * the caller, taken from the principal, is passed to the service as the acting user.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Security.Claims;

namespace Soldevel.BackEnd.Controllers.Hr
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize] 
    public class DepositController : ControllerBase
    {
        private readonly IDepositService _service;

        public DepositController(IDepositService service)
        {
            _service = service;
        }

        [HttpPost("CreateAdvance")]
        [Authorize(Roles = "Deposit.Create")]
        public async Task<IActionResult> CreateAdvance([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.CreateSalaryAdvanceModel model)
        {
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            // The model's fields are passed to the service one by one, together with the caller
            // object.
            var result = await _service.CreateSalaryAdvanceAsync(model.UserId, model.Amount, model.Note, currentUser);
            return Ok(result);
        }

        [HttpPost("CreateRefund")]
        [Authorize(Roles = "Deposit.Create")]
        public async Task<IActionResult> CreateRefund([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.Hr.CreateRefundModel model)
        {
            var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
            var result = await _service.CreateRefundAsync(model.UserId, model.Amount, model.Note, currentUser);
             return Ok(result);
        }

        /// <summary>
        /// No role attribute here; access is decided per request by CanViewDeposit.
        /// </summary>
        [HttpGet("History/{userId}")]
        public async Task<IActionResult> GetHistory(int userId)
        {
            // Forbid returns a 403 through the authentication scheme instead of a result body.
            if (!CanViewDeposit(userId))
                return Forbid();
            var result = await _service.GetHistoryAsync(userId);
            return Ok(result);
        }

        [HttpGet("Balance/{userId}")]
        public async Task<IActionResult> GetBalance(int userId)
        {
             if (!CanViewDeposit(userId))
                 return Forbid();
             var result = await _service.GetBalanceAsync(userId);
             return Ok(result);
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Deposit.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _service.SearchAsync(param);
            return Ok(result);
        }

        /// <summary>
        /// Grants access to Founder and to either deposit role; otherwise compares the
        /// NameIdentifier claim as text with userId, so claim "42" matches id 42 but "042" does
        /// not, and a missing claim denies access.
        /// </summary>
        private bool CanViewDeposit(int userId)
        {
            if (User.IsInRole("Founder") || User.IsInRole("Deposit.Search") || User.IsInRole("Deposit.Create"))
                return true;
            var currentId = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            return currentId != null && currentId == userId.ToString();
        }
    }
}
