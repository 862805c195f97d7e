/*
 * Returns a user's track records from IUserTrackService to any authenticated caller who is that
 * user or holds one of three roles.
 */
using System.Security.Claims;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Identity
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class UserTrackController : ControllerBase
    {
        private readonly IUserTrackService _userTrackService;

        public UserTrackController(IUserTrackService userTrackService)
        {
            _userTrackService = userTrackService;
        }

        [HttpGet("{userId}")]
        public async Task<IActionResult> GetByUserId(int userId, [FromQuery] int take = 50)
        {
            // Zero and negative ids are rejected before any role check or service call.
            if (userId <= 0)
            {
                return BadRequest("UserId không hợp lệ");
            }

            // As for the deposit history: the user's own track, or the deposit screens' roles.
            if (!User.IsInRole("Founder") && !User.IsInRole("Deposit.Search") && !User.IsInRole("Deposit.Create")
                && User.FindFirst(ClaimTypes.NameIdentifier)?.Value != userId.ToString())
            {
                // The id is compared as a string, so a caller without a NameIdentifier claim never
                // matches and is forbidden unless a role applies.
                return Forbid();
            }

            // take comes from the query string, defaults to 50, and reaches the service as given.
            var result = await _userTrackService.GetByUserIdAsync(userId, take);
            return Ok(result);
        }
    }
}
