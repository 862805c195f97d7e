/*
 * Serves the chat distribution endpoints: a decision-log search tied to the caller, a status read
 * that combines distribution settings with a manager flag, and a manager-only replay over a date
 * range. Each action reads the caller from the request principal through UserHelper and hands the
 * work to an injected service. The controller keeps no state between requests.
 */
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SocialChat;

/// <summary>
/// The class-level Authorize requires an authenticated caller, and each action's Roles list is
/// checked on top of it. A comma-separated Roles list is satisfied by any one role in it.
/// </summary>
[Route("api/socialchat/distribution")]
[ApiController]
[Authorize]
public class ChatDistributionController : ControllerBase
{
    private readonly IChatDecisionQueryService _decisionQueryService;
    private readonly IChatDistributionReplayService _replayService;
    private readonly IChatDistributionSettings _settings;
    private readonly IUserRoleResolver _roleResolver;

    public ChatDistributionController(
        IChatDecisionQueryService decisionQueryService,
        IChatDistributionReplayService replayService,
        IChatDistributionSettings settings,
        IUserRoleResolver roleResolver)
    {
        _decisionQueryService = decisionQueryService;
        _replayService = replayService;
        _settings = settings;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Decide-Log query for the calling user.
    /// </summary>
    [Authorize(Roles = "ChatDistribution.Manage,ChatConversation.ViewChannel")]
    [HttpPost("decisions")]
    public async Task<IActionResult> SearchDecisions([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        // The caller's id is passed with the table parameters, so the result depends on who asks
        // and not only on the body.
        var result = await _decisionQueryService.SearchAsync(model, currentUser.UserId);
        return Ok(result);
    }

    /// <summary>
    /// Distribution settings and caller capabilities for the distribution UI.
    /// </summary>
    [Authorize(Roles = "ChatDistribution.Manage,ChatConversation.ViewChannel")]
    [HttpGet("status")]
    public async Task<IActionResult> GetStatus()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);

        // The four settings are awaited one after another, and the response always carries all
        // four plus isManager.
        var dryRun = await _settings.IsDryRunAsync();
        var cap = await _settings.GetMaxOpenPerStaffAsync();
        var cooldown = await _settings.GetReleaseCooldownMinutesAsync();
        var alert = await _settings.GetQueueAlertMinutesAsync();

        return Ok(new
        {
            dryRun,
            maxOpenPerStaff = cap,
            releaseCooldownMinutes = cooldown,
            queueAlertMinutes = alert,
            isManager = roles.Contains("ChatDistribution.Manage") || roles.Contains("Founder")
        });
    }

    /// <summary>
    /// Replay distribution decisions over a date range for a channel (manager only).
    /// </summary>
    [Authorize(Roles = "ChatDistribution.Manage")]
    [HttpPost("replay")]
    public async Task<IActionResult> Replay([FromBody] ChatDistributionReplayModel model)
    {
        try
        {
            var result = await _replayService.ReplayAsync(model.From, model.To, model.ChatChannelId);
            return Ok(result);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
