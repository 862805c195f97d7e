/*
 * Manages job posts through IJobPostService: search, save, fetch, delete, renew, and two status
 * changes that only the Founder role may make. Actions that change data first resolve the caller
 * with UserHelper.GetCurrentUser. They then either copy the id and name onto the model or pass the
 * user object itself, so the service always receives who made the change. Results come back as 200
 * whatever the service returns.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Soldevel.BackEnd.Infrastructures.Services.Hr;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Hr
{   
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class JobController : ControllerBase
    {
        private readonly IJobPostService _jobPostService;

        public JobController(IJobPostService jobPostService)
        {
            _jobPostService = jobPostService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "Job.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            var result = await _jobPostService.Search(param);
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Job.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] JobPostModel jobModel)
        {
            // [ApiController] normally answers invalid models with 400 before the action runs;
            // when a request does get here invalid, this check returns the ModelState errors
            // itself.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            jobModel.UpdatedBy = currentUser.UserId;
            jobModel.UpdatedByUserName = currentUser.UserName;

            // A resolved user id of 0 or less, or an empty user name, gets a 400, so the service
            // is never asked to save a post without a known editor.
            if (jobModel.UpdatedBy <= 0 || string.IsNullOrEmpty(jobModel.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _jobPostService.CreateOrUpdate(jobModel);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Job.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _jobPostService.GetById(id);
            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "Job.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Delete passes the whole user object to the service instead of copying fields, and
            // stops with 400 when no user can be resolved.
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var result = await _jobPostService.Delete(id, currentUser);
            return Ok(result);
        }

        [HttpPut("Approve")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Approve([FromBody] JobStatusModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            // The endpoint fixes the target status, Approved here and Fulfilled in Close, so the
            // body cannot choose which status is applied.
            var result = await _jobPostService.UpdateStatus(model, JobStatus.Approved);
            return Ok(result);
        }

        [HttpPut("Close")]
        [Authorize(Roles = "Founder")]
        public async Task<IActionResult> Close([FromBody] JobStatusModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _jobPostService.UpdateStatus(model, JobStatus.Fulfilled);
            return Ok(result);
        }

        [HttpPut("Renew")]
        [Authorize(Roles = "Job.Renew")]
        public async Task<IActionResult> Renew([FromBody] JobRenewModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _jobPostService.RenewAsync(model);
            return Ok(result);
        }
    }
}
