/*
 * Serves lead search, create-or-update, review lookup and status changes, each gated by its own
 * Lead.* role and delegated to the lead service. Search passes the caller's id to the service
 * unless the caller holds a manager role, which the role resolver looks up on every request.
 * AssignManager and UpdateReview both go through UpdateLeadStatus, but first they write the caller
 * onto the model, so editor fields sent by the client are overwritten.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class LeadController : ControllerBase
    {
        private readonly ILeadService _leadService;
        private readonly IUserRoleResolver _roleResolver;
        public LeadController(ILeadService leadService, IUserRoleResolver roleResolver)
        {
            _leadService = leadService;
            _roleResolver = roleResolver;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Lead.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
            // Contains does an exact, case-sensitive match against ManagerRoles. For example,
            // roles ["Sales", "Admin"] send null, while ["admin"] or ["Sales"] send the caller's
            // own UserId.
            int? userId = roles.Any(r => ManagerRoles.Contains(r))
                ? null
                : currentUser.UserId;
            var result = await _leadService.Search(param, userId);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Lead.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] LeadModel model)
        {
            // The body is forwarded unchanged, and no caller fields are written here.
            var result = await _leadService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpPut("AssignManager")]
        [Authorize(Roles = "Lead.AssignManager")]
        public async Task<IActionResult> AssignManager([FromBody] LeadStatusModel model)
        {
            var result = new Lada.Framework.DTO.BaseResult();
            var currentUser = UserHelper.GetCurrentUser(User);
            // A user id of zero or less, or an empty user name, ends the request before any field
            // is touched. The error travels in the body with HTTP 200, so clients must read
            // Result.
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Không xác định được người dùng";
                return Ok(result);
            }

            // Whatever the body says, the caller becomes PicId/PicUserName and the editor, and
            // LeadStatus is forced to Qualified.
            model.PicId = currentUser.UserId;
            model.PicUserName = currentUser.UserName;
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            model.LeadStatus = Lada.Framework.Data.Enums.LeadStatus.Qualified;

            result = await _leadService.UpdateLeadStatus(model);
            return Ok(result);
        }

        [HttpGet("GetReviewModel")]
        [Authorize(Roles = "Lead.GetReviewModel")]
        public async Task<IActionResult> GetReviewModel(int id)
        {
            var result = await _leadService.GetReviewModelById(id);
            return Ok(result);
        }

        [HttpPut("UpdateReview")]
        [Authorize(Roles = "Lead.UpdateReview")]
        public async Task<IActionResult> UpdateReview([FromBody] LeadStatusModel model)
        {
            // Unlike AssignManager, the client chooses the status; the editor fields always come
            // from the caller.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _leadService.UpdateLeadStatus(model);
            return Ok(result);
        }

        /// <summary>
        /// Shared across all requests; only Search reads it.
        /// </summary>
        private static readonly string[] ManagerRoles = { "Founder", "Admin", "Co-Founder" };
    }
}
