/*
 * Exposes text-to-speech endpoints for the driver app: Batch forwards a batch request and the
 * caller's UserId to the cache service and maps its error code to an HTTP status, and Status
 * returns a status report for operators. Access is split by two public role constants, one for
 * drivers and one for operators.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Tts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class TtsController : ControllerBase
    {
        public const string DriverRole = "DriverApp.SearchActiveOrders";
        public const string OperatorRole = "AppConfig.Manage";

        private readonly ITtsCacheService _ttsCacheService;
        private readonly ITtsStatusService _statusService;

        public TtsController(ITtsCacheService ttsCacheService, ITtsStatusService statusService)
        {
            _ttsCacheService = ttsCacheService;
            _statusService = statusService;
        }

        // POST api/Tts/Batch
        [HttpPost("Batch")]
        [Authorize(Roles = DriverRole)]
        public async Task<IActionResult> Batch([FromBody] TtsBatchModel model, CancellationToken cancellationToken)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _ttsCacheService.BatchAsync(model, user.UserId, cancellationToken);

            // Invalid gives 400; NotConfigured gives 503 only when no items came back, so a partly
            // served batch still gets 200; any other code, null included, gives 200, and every
            // branch returns the full result body.
            return result.ErrorCode switch
            {
                "Invalid" => BadRequest(result),
                "NotConfigured" when result.Items.Count == 0 => StatusCode(StatusCodes.Status503ServiceUnavailable, result),
                _ => Ok(result),
            };
        }

        // GET api/Tts/Status
        [HttpGet("Status")]
        [Authorize(Roles = OperatorRole)]
        public async Task<IActionResult> Status(CancellationToken cancellationToken)
        {
            // Unlike Batch, this action does not check the UserId before passing it to the status
            // service.
            var user = UserHelper.GetCurrentUser(User);
            var result = await _statusService.GetAsync(user.UserId, cancellationToken);
            return Ok(result);
        }
    }
}
