/*
 * Serves chat quality scores: the caller's own score with a flag for whether the team view is open
 * to them, and a team roll-up limited to ChatQuality.ViewTeam. Both actions read the caller from
 * the request principal and delegate to IChatQualityQueryService.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SocialChat;

[Route("api/socialchat/quality")]
[ApiController]
[Authorize]
public class ChatQualityController : ControllerBase
{
    private readonly IChatQualityQueryService _queryService;
    private readonly IUserRoleResolver _roleResolver;

    public ChatQualityController(
        IChatQualityQueryService queryService,
        IUserRoleResolver roleResolver)
    {
        _queryService = queryService;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Caller's own quality score, plus whether the team view is available.
    /// </summary>
    [HttpGet("my-score")]
    public async Task<IActionResult> GetMyScore()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
        // DateTimeOffset.Now, the server's local time, is the reference instant for the score. The
        // presence endpoints use DateTimeHelper instead.
        var item = await _queryService.GetMyScoreAsync(currentUser.UserId, DateTimeOffset.Now);
        return Ok(new
        {
            item,
            canViewTeam = roles.Contains("ChatQuality.ViewTeam") || roles.Contains("Founder")
        });
    }

    /// <summary>
    /// Supervisor team roll-up.
    /// </summary>
    [Authorize(Roles = "ChatQuality.ViewTeam")]
    [HttpGet("team")]
    public async Task<IActionResult> GetTeam()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var items = await _queryService.GetTeamAsync(currentUser.UserId);
        return Ok(items);
    }
}
