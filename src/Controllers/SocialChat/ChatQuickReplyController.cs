/*
 * Manages quick-reply snippets over HTTP in two scopes, personal and shared: a picker list, a
 * SmartTable search, a single read, and separate save and delete actions for each scope. Reads and
 * searches work out from the caller's roles whether they may manage shared replies, then pass that
 * flag and the caller's id to IChatQuickReplyService. Writes pass the caller's id and user name.
 * No action catches exceptions, so service failures propagate out of the controller.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SocialChat;

[Route("api/chatquickreply")]
[ApiController]
[Authorize]
public class ChatQuickReplyController : ControllerBase
{
    private readonly IChatQuickReplyService _quickReplyService;
    private readonly IUserRoleResolver _roleResolver;

    public ChatQuickReplyController(
        IChatQuickReplyService quickReplyService,
        IUserRoleResolver roleResolver)
    {
        _quickReplyService = quickReplyService;
        _roleResolver = roleResolver;
    }

    /// <summary>
    /// Quick replies available to the caller's picker.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Search,ChatConversation.Send,ChatQuickReply.ManageShared")]
    [HttpGet("for-picker")]
    public async Task<IActionResult> ForPicker()
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var items = await _quickReplyService.ForPickerAsync(currentUser.UserId);
        return Ok(items);
    }

    /// <summary>
    /// Read actions accept any of the three roles, so a ChatQuickReply.ManageShared holder without
    /// send rights can still list, search and read.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Search,ChatConversation.Send,ChatQuickReply.ManageShared")]
    [HttpPost("search")]
    public async Task<IActionResult> Search(
        [FromBody] SmartTableParam model,
        [FromQuery] ChatQuickReplyScope scope = ChatQuickReplyScope.Personal)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var canManageShared = await CanManageSharedAsync(currentUser.UserId);
        var result = await _quickReplyService.SearchAsync(model, scope, currentUser.UserId, canManageShared);
        return Ok(result);
    }

    [Authorize(Roles = "ChatConversation.Search,ChatConversation.Send,ChatQuickReply.ManageShared")]
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var canManageShared = await CanManageSharedAsync(currentUser.UserId);
        var item = await _quickReplyService.GetByIdAsync(id, currentUser.UserId, canManageShared);
        // A null from the service becomes a 404 with an error BaseResult instead of a 200 with
        // null.
        if (item == null)
        {
            return NotFound(new BaseResult { Result = Result.Error, Message = "Không tìm thấy tin nhắn nhanh." });
        }

        return Ok(item);
    }

    [Authorize(Roles = "ChatConversation.Send")]
    [HttpPost("save-personal")]
    [RequestSizeLimit(4 * 1024 * 1024)]
    public async Task<IActionResult> SavePersonal([FromForm] SaveChatQuickReplyModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _quickReplyService.SavePersonalAsync(model, currentUser.UserId, currentUser.UserName);
        return Ok(result);
    }

    [Authorize(Roles = "ChatQuickReply.ManageShared")]
    [HttpPost("save-shared")]
    [RequestSizeLimit(4 * 1024 * 1024)]
    public async Task<IActionResult> SaveShared([FromForm] SaveChatQuickReplyModel model)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _quickReplyService.SaveSharedAsync(model, currentUser.UserId, currentUser.UserName);
        return Ok(result);
    }

    /// <summary>
    /// Deleting a personal reply needs only ChatConversation.Send; deleting a shared one needs
    /// ChatQuickReply.ManageShared.
    /// </summary>
    [Authorize(Roles = "ChatConversation.Send")]
    [HttpDelete("personal/{id:int}")]
    public async Task<IActionResult> DeletePersonal(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _quickReplyService.DeletePersonalAsync(id, currentUser.UserId, currentUser.UserName);
        return Ok(result);
    }

    [Authorize(Roles = "ChatQuickReply.ManageShared")]
    [HttpDelete("shared/{id:int}")]
    public async Task<IActionResult> DeleteShared(int id)
    {
        var currentUser = UserHelper.GetCurrentUser(User);
        var result = await _quickReplyService.DeleteSharedAsync(id, currentUser.UserId, currentUser.UserName);
        return Ok(result);
    }

    /// <summary>
    /// Derives the shared-management flag through ChatNavPermissions.Resolve over the resolver's
    /// roles, not from the Authorize attributes. It does one role lookup per call, so Search and
    /// GetById each add one lookup per request.
    /// </summary>
    private async Task<bool> CanManageSharedAsync(int userId)
    {
        var roles = await _roleResolver.GetRolesAsync(userId);
        return ChatNavPermissions.Resolve(roles).CanManageSharedQuickReplies;
    }
}
