/*
 * Lets managers list change requests and approve or reject them through the customer complaint
 * management service, with each action gated by its own ManagerChangeRequest.* role. Approve and
 * Reject share one flow: validate the body, overwrite UpdatedBy and UpdatedByUserName with the
 * caller, then delegate.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class ManagerChangeRequestController : ControllerBase
    {
        private readonly ICustomerComplaintManagementService _complaintService;

        public ManagerChangeRequestController(ICustomerComplaintManagementService complaintService)
        {
            _complaintService = complaintService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "ManagerChangeRequest.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // No caller id is passed here, unlike the lead search.
            var result = await _complaintService.SearchChangeRequests(param);
            return Ok(result);
        }

        [HttpPut("Approve")]
        [Authorize(Roles = "ManagerChangeRequest.Approve")]
        public async Task<IActionResult> Approve([FromBody] ManagerChangeRequestProcessModel model)
        {
            // An invalid body returns 400 with the model-state errors and never reaches the
            // service, so the caller's identity is written only onto valid models.
            if (!ModelState.IsValid) return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            // Any editor values sent by the client are replaced, so the recorded editor is always
            // the signed-in caller.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _complaintService.ApproveChangeRequest(model);
            return Ok(result);
        }

        [HttpPut("Reject")]
        [Authorize(Roles = "ManagerChangeRequest.Reject")]
        public async Task<IActionResult> Reject([FromBody] ManagerChangeRequestProcessModel model)
        {
            if (!ModelState.IsValid) return BadRequest(ModelState);

            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;

            var result = await _complaintService.RejectChangeRequest(model);
            return Ok(result);
        }
    }
}
