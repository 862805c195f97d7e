/*
 * Serves operator presence over HTTP: reading and setting one's own or another operator's
 * availability, standing working hours, suspension, delegation, a per-staff duration report, and
 * one role-derived permissions read. Each action takes the caller's id from the request principal
 * via UserHelper, adds the user name for writes, and passes them with the body to
 * IChatAgentPresenceService. Every action except GetPermissions turns any exception into a 400
 * whose body holds the exception message.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SocialChat;

/// <summary>
/// The class-level Authorize only requires authentication. GetPermissions adds no Roles, so any
/// signed-in user can call it, while the other actions also need one of their listed roles.
/// </summary>
[Route("api/socialchat/presence")]
[ApiController]
[Authorize]
public class ChatPresenceController : ControllerBase
{
    private readonly IChatAgentPresenceService _presenceService;
    private readonly IUserRoleResolver _roleResolver;

    public ChatPresenceController(
        IChatAgentPresenceService presenceService,
        IUserRoleResolver roleResolver)
    {
        _presenceService = presenceService;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Static role-driven flags the team presence screen uses to render
    /// management buttons for every operator (single GET replaces O(N) probes).
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
        // The flags come from ChatPresencePermissions.Resolve over the resolver's role list, not
        // from the Authorize attributes. The screen therefore gets all three flags in one call
        // whatever roles the caller holds.
        var flags = ChatPresencePermissions.Resolve(roles);
        return Ok(new
        {
            canSetStatus = flags.CanSetStatus,
            canSuspend = flags.CanSuspend,
            canDelegate = flags.CanDelegate
        });
    }

    /// <summary>
    /// Current operator's presence.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Search")]
    [HttpGet("me")]
    public async Task<IActionResult> GetMyPresence()
    {
        try
        {
            // The time is taken once from DateTimeHelper and handed to the service, so the item is
            // computed against that single instant.
            var now = DateTimeHelper.CurrentTime();
            var currentUser = UserHelper.GetCurrentUser(User);
            var item = await _presenceService.GetPresenceItemAsync(currentUser.UserId, now);
            return Ok(item);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Set the caller's own availability.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Search")]
    [HttpPost("me")]
    public async Task<IActionResult> SetMyPresence([FromBody] ChatPresenceModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The caller's id and user name are passed as the acting user. The same
            // ChatPresenceModel type is also used by SetStaffPresence.
            var result = await _presenceService.SetMyStatusAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Read another operator's presence (within the caller's management scope).
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers,ChatDistribution.Manage,ChatConversation.ViewChannel")]
    [HttpGet("staff/{id:int}")]
    public async Task<IActionResult> GetStaffPresence(int id)
    {
        try
        {
            var now = DateTimeHelper.CurrentTime();
            var caller = UserHelper.GetCurrentUser(User);
            // The route id names the operator to read, and the caller's id is passed separately. A
            // null result becomes a 404 with an error BaseResult instead of a 200 with null.
            var item = await _presenceService.GetStaffPresenceItemAsync(id, caller.UserId, now);
            return item == null
                ? NotFound(new BaseResult { Result = Result.Error, Message = "Không tìm thấy nhân viên trong phạm vi quản lý của bạn." })
                : Ok(item);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Supervisor: set another operator's availability.
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers")]
    [HttpPost("staff")]
    public async Task<IActionResult> SetStaffPresence([FromBody] ChatPresenceModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.SetStaffStatusAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Caller's own standing working hours.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Search")]
    [HttpPost("me/working-hours")]
    public async Task<IActionResult> SetMyWorkingHours([FromBody] ChatWorkingHoursModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.SetMyWorkingHoursAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Supervisor sets standing working hours for a subject operator.
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers")]
    [HttpPost("staff/working-hours")]
    public async Task<IActionResult> SetStaffWorkingHours([FromBody] ChatWorkingHoursModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.SetStaffWorkingHoursAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Supervisor suspends a subject operator.
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers")]
    [HttpPost("suspend")]
    public async Task<IActionResult> Suspend([FromBody] ChatPresenceSuspendModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.SuspendAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Supervisor or distribution manager delegation.
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers,ChatDistribution.Manage")]
    [HttpPost("delegate")]
    public async Task<IActionResult> Delegate([FromBody] ChatPresenceDelegateModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.DelegateAsync(model, currentUser.UserId, currentUser.UserName);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Presence duration report per staff.
    /// </summary>
    [Authorize(Roles = "ChatAgentPresence.ManageOthers,ChatDistribution.Manage,ChatConversation.ViewChannel")]
    [HttpPost("report")]
    public async Task<IActionResult> SearchDurations([FromBody] SmartTableParam model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            var result = await _presenceService.SearchDurationsAsync(model, currentUser.UserId);
            return Ok(result);
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }
}
