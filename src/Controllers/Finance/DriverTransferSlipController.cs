/*
 * Exposes search, read, approve and reject endpoints for driver transfer slips, and each one
 * passes the resolved caller object to IDriverTransferSlipService. Every action first treats a
 * missing user, or a UserId of 0 or below, as 400 Bad Request rather than 401. Founder and
 * Accountant are accepted on all four actions, and approving and rejecting share the
 * DriverTransferSlip.Approve role.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Finance
{
    /// <summary>
    /// Controller cho phiếu chuyển tiền cho tài xế
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverTransferSlipController : ControllerBase
    {
        private readonly IDriverTransferSlipService _driverTransferSlipService;

        public DriverTransferSlipController(
            IDriverTransferSlipService driverTransferSlipService)
        {
            // The single injected service does all the work; the controller adds only user
            // resolution and a few request checks.
            _driverTransferSlipService = driverTransferSlipService;
        }

        /// <summary>
        /// Tìm kiếm phiếu chuyển tiền cho tài xế
        /// </summary>
        [HttpPost("Search")]
        [Authorize(Roles = "DriverTransferSlip.Search,Founder,Accountant")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // A UserId of 0 or less counts as unresolved, the same as a null user.
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            // The service result is wrapped in Ok without inspection.
            var result = await _driverTransferSlipService.Search(param, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Lấy chi tiết phiếu theo ID
        /// </summary>
        [HttpGet("{id}")]
        [Authorize(Roles = "DriverTransferSlip.Search,Founder,Accountant")]
        public async Task<IActionResult> GetById(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            var result = await _driverTransferSlipService.GetById(id, currentUser);
            // A null result from the service is the only case this controller turns into a 404.
            if (result == null)
                return NotFound("Không tìm thấy phiếu");

            return Ok(result);
        }

        /// <summary>
        /// Duyệt phiếu
        /// </summary>
        [HttpPost("Approve/{id}")]
        [Authorize(Roles = "DriverTransferSlip.Approve,Founder,Accountant")]
        public async Task<IActionResult> Approve(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            // The service result is returned with status 200, so the outcome of the approval is
            // carried inside the response body.
            var result = await _driverTransferSlipService.Approve(id, currentUser);
            return Ok(result);
        }

        /// <summary>
        /// Từ chối phiếu
        /// </summary>
        [HttpPost("Reject")]
        [Authorize(Roles = "DriverTransferSlip.Approve,Founder,Accountant")]
        public async Task<IActionResult> Reject([FromBody] RejectDriverTransferSlipModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");

            // Reason must contain at least one non-whitespace character; a null, empty or
            // spaces-only reason is refused before the service runs.
            if (string.IsNullOrWhiteSpace(model.Reason))
                return BadRequest("Vui lòng nhập lý do từ chối");

            var result = await _driverTransferSlipService.Reject(model, currentUser);
            return Ok(result);
        }
    }
}
