/*
 * Exposes authenticated HTTP endpoints for searching and reading operations and for recording
 * pickup and delivery, each handing off to IOperationService. Every action first reads the caller
 * from the claims principal via UserHelper.GetCurrentUser and answers 400 when there is no user or
 * the id is not positive. GetById, Pickup and Delivery also load the stored user through
 * IUserService and refuse missing or locked accounts. Pickup and Delivery then stamp the model
 * with that stored user's id and name before passing it on, and every service result is returned
 * as 200 unchanged.
 */
using Soldevel.BackEnd.Infrastructures.Services.Business;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ops
{
    /// <summary>
    /// Any authenticated caller passes this class-level check; Search and GetById add a role
    /// requirement, while Pickup and Delivery rely on this one alone.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class OperationController : ControllerBase
    {
        private readonly IOperationService _operationService;
        private readonly IUserService _userService;
        public OperationController(IOperationService operationService,
                                IUserService userService)
        {
            _operationService = operationService;
            _userService = userService;
        }
        [Authorize(Roles = "Operation.Search")]
        [HttpPost("Search")]
        public async Task<IActionResult> Search(SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User!);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            // Search and GetById require both a positive id and a non-empty user name from the
            // claims.
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            // The claim's user id goes straight to the service without loading the stored account,
            // so a locked account is not refused here as it is in GetById.
            var result = await _operationService.Search(param, currentUser.UserId);
            return Ok(result);
        }
        [Authorize(Roles = "Operation.GetById")]
        [HttpGet("GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User!);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }
            // The account is loaded from the store so that its lock state comes from current data
            // rather than from the token.
            var staff = await _userService.GetByIdAsync(currentUser.UserId);
            if (staff == null || staff.Id <= 0 || staff.IsLocked)
            {
                return BadRequest("Tài khoản không hợp lệ!");
            }
            // The stored record's id is passed, not the claim's id, though both must match for the
            // lookup to have succeeded.
            var result = await _operationService.GetById(id, staff.Id);
            return Ok(result);
        }
        [HttpPost("Pickup")]
        public async Task<IActionResult> Pickup([FromForm] PickupModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User!);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            // Only the id is checked here, so an empty user name in the claims still passes; the
            // name stamped later comes from the stored record.
            if (currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var staff = await _userService.GetByIdAsync(currentUser.UserId);
            if (staff == null || staff.Id <= 0 || staff.IsLocked)
            {
                return BadRequest("Tài khoản không hợp lệ!");
            }

            // Any UpdatedBy values the client posted in the form are overwritten, so the audit
            // fields always come from the server-side account.
            model.UpdatedBy = staff.Id;
            model.UpdatedByUserName = staff.UserName;

            var result = await _operationService.Pickup(model);
            return Ok(result);
        }
        [HttpPost("Delivery")]
        public async Task<IActionResult> Delivery([FromForm] DeliveryModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User!);
            if (currentUser == null)
            {
                return BadRequest("Không có người dùng");
            }
            if (currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var staff = await _userService.GetByIdAsync(currentUser.UserId);
            if (staff == null || staff.Id <= 0 || staff.IsLocked)
            {
                return BadRequest("Tài khoản không hợp lệ!");
            }

            // As in Pickup, client-posted audit fields are replaced with the stored account's id
            // and name.
            model.UpdatedBy = staff.Id;
            model.UpdatedByUserName = staff.UserName;

            var result = await _operationService.Delivery(model);
            return Ok(result);
        }
    }
}
