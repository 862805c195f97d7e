/*
 * Moves customer complaints through their handling steps over HTTP. Search and GetById only read
 * data. StartProcessing, Respond and Resolve each take a ComplaintProcessModel, stamp it with the
 * caller's user id and user name, and pass it to ICustomerComplaintManagementService. Every action
 * answers 200 OK with whatever the service returns, so callers must read the outcome of a step
 * from the returned object. Each action needs its own distinct role in addition to authentication.
 */
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CustomerComplaintController : ControllerBase
    {
        /// <summary>
        /// The single service behind every action; the controller adds only model checks and the
        /// caller's identity.
        /// </summary>
        private readonly ICustomerComplaintManagementService _complaintService;

        public CustomerComplaintController(
            ICustomerComplaintManagementService complaintService)
        {
            _complaintService = complaintService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "CustomerComplaint.Search")]
        public async Task<IActionResult> Search([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var result = await _complaintService.Search(param);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "CustomerComplaint.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _complaintService.GetById(id);
            return Ok(result);
        }

        [HttpPut("StartProcessing")]
        [Authorize(Roles = "CustomerComplaint.StartProcessing")]
        public async Task<IActionResult> StartProcessing([FromBody] Infrastructures.DTO.Models.Crm.ComplaintProcessModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The audit fields are overwritten from the signed-in user's claims, so any values a
            // client sends in UpdatedBy or UpdatedByUserName are ignored.
            var requestedBy = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = requestedBy.UserId;
            model.UpdatedByUserName = requestedBy.UserName;

            // The controller puts no order on StartProcessing, Respond and Resolve; each is a
            // separate endpoint that takes the same model shape.
            var result = await _complaintService.StartProcessing(model);
            return Ok(result);
        }

        [HttpPut("Respond")]
        [Authorize(Roles = "CustomerComplaint.Respond")]
        public async Task<IActionResult> Respond([FromBody] Infrastructures.DTO.Models.Crm.ComplaintProcessModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var requestedBy = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = requestedBy.UserId;
            model.UpdatedByUserName = requestedBy.UserName;

            // Same flow as StartProcessing, but it calls Respond and needs the
            // CustomerComplaint.Respond role.
            var result = await _complaintService.Respond(model);
            return Ok(result);
        }

        [HttpPut("Resolve")]
        [Authorize(Roles = "CustomerComplaint.Resolve")]
        public async Task<IActionResult> Resolve([FromBody] Infrastructures.DTO.Models.Crm.ComplaintProcessModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var requestedBy = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = requestedBy.UserId;
            model.UpdatedByUserName = requestedBy.UserName;

            // Same flow again, calling Resolve under the CustomerComplaint.Resolve role.
            var result = await _complaintService.Resolve(model);
            return Ok(result);
        }
    }
}
