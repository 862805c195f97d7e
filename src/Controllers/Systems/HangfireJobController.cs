/*
 * Gives users in the Founder role only a set of Hangfire monitoring and control operations: an
 * overview, recurring-job listing and control, and per-state job listing, detail, requeue and
 * deletion. Each action passes straight through to IHangfireJobService, takes ids from the query
 * string and returns 200 OK.
 */
using Soldevel.BackEnd.Infrastructures.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Systems
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "Founder")]
    public class HangfireJobController : ControllerBase
    {
        private readonly IHangfireJobService _hangfireJobService;

        public HangfireJobController(IHangfireJobService hangfireJobService)
        {
            _hangfireJobService = hangfireJobService;
        }

        [HttpGet("Overview")]
        public IActionResult GetOverview()
        {
            return Ok(_hangfireJobService.GetOverview());
        }

        [HttpGet("Recurring")]
        public IActionResult GetRecurring()
        {
            return Ok(_hangfireJobService.GetRecurringJobs());
        }

        /// <summary>
        /// The id names a recurring job as it was registered, for example UpdateWardLatLong from
        /// GoogleMapController.
        /// </summary>
        [HttpPost("Recurring/Trigger")]
        public IActionResult TriggerRecurring([FromQuery] string id)
        {
            return Ok(_hangfireJobService.TriggerRecurringJob(id));
        }

        [HttpPost("Recurring/Pause")]
        public IActionResult PauseRecurring([FromQuery] string id)
        {
            return Ok(_hangfireJobService.PauseRecurringJob(id));
        }

        [HttpPost("Recurring/Register")]
        public IActionResult RegisterRecurring([FromQuery] string id)
        {
            return Ok(_hangfireJobService.RegisterRecurringJob(id));
        }

        [HttpDelete("Recurring/Remove")]
        public IActionResult RemoveRecurring([FromQuery] string id)
        {
            return Ok(_hangfireJobService.RemoveRecurringJob(id));
        }

        /// <summary>
        /// state defaults to Succeeded, from to 0 and count to 20, and all three are forwarded to
        /// the service as given.
        /// </summary>
        [HttpGet("Jobs")]
        public IActionResult GetJobs([FromQuery] string state = "Succeeded", [FromQuery] int from = 0, [FromQuery] int count = 20)
        {
            return Ok(_hangfireJobService.GetJobs(state, from, count));
        }

        [HttpGet("Jobs/Detail")]
        public IActionResult GetJobDetail([FromQuery] string id)
        {
            var result = _hangfireJobService.GetJobDetail(id);

            // Only this action turns a missing result into 404, with the requested id in the
            // message. The other actions wrap whatever the service returns in 200.
            if (result == null)
            {
                return NotFound(new
                {
                    message = $"Không tìm thấy job {id}."
                });
            }

            return Ok(result);
        }

        [HttpPost("Jobs/Requeue")]
        public IActionResult Requeue([FromQuery] string id)
        {
            return Ok(_hangfireJobService.RequeueJob(id));
        }

        [HttpDelete("Jobs/Delete")]
        public IActionResult Delete([FromQuery] string id)
        {
            return Ok(_hangfireJobService.DeleteJob(id));
        }
    }
}
