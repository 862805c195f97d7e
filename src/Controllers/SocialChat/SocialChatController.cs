/*
 * Exposes the social chat HTTP API: conversation listing and detail, paging of older messages,
 * read marking, history sync, sending text, reactions, images and quick replies, linking
 * customers, and assigning, releasing, transferring and closing conversations. Each action reads
 * the caller from the request's claims through UserHelper.GetCurrentUser and passes that user id,
 * and for writes also the user name, to an injected chat, customer, staff or user service.
 * Business refusals come back as HTTP 200 with a BaseResult carrying Result.BussinessIssue. Assign
 * and Transfer first check the chosen staff member with IsStaffInMyScopeAsync, which picks its
 * rule from the caller's data access scope.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.SocialChat;

/// <summary>
/// The class-level Authorize requires an authenticated user on every action, and each method-level
/// Roles list is added on top; a comma-separated list is met by holding any one of the named roles.
/// </summary>
[Route("api/socialchat")]
[ApiController]
[Authorize]
public class SocialChatController(
    ISocialChatService socialChatService,
    IChatAttachmentService chatAttachmentService,
    IChatQuickReplyService quickReplyService,
    IChatStaffDirectory staffDirectory,
    IChatChannelStaffService channelStaffService,
    ICustomerService customerService,
    IUserService userService,
    IChatHistorySyncService historySyncService,
    IUserRoleResolver roleResolver) : ControllerBase
{
    /// <summary>
    /// The primary constructor parameters are copied into readonly fields, and the actions use only
    /// these fields.
    /// </summary>
    private readonly ISocialChatService _socialChatService = socialChatService;
    private readonly IChatAttachmentService _chatAttachmentService = chatAttachmentService;
    private readonly IChatQuickReplyService _quickReplyService = quickReplyService;
    private readonly IChatStaffDirectory _staffDirectory = staffDirectory;
    private readonly IChatChannelStaffService _channelStaffService = channelStaffService;
    private readonly ICustomerService _customerService = customerService;
    private readonly IUserService _userService = userService;
    private readonly IChatHistorySyncService _historySyncService = historySyncService;
    private readonly IUserRoleResolver _roleResolver = roleResolver;

    [HttpPost("conversation/search")]
    [Authorize(Roles = "ChatConversation.Search")]
    public async Task<IActionResult> SearchConversations(SmartTableParam model)
    {
        // The caller's id scopes the search, so two users sending the same SmartTableParam can get
        // different rows.
        var current = UserHelper.GetCurrentUser(User);
        return Ok(await _socialChatService.SearchConversationsAsync(model, current.UserId));
    }

    [HttpGet("conversation/{id:int}")]
    [Authorize(Roles = "ChatConversation.GetById")]
    public async Task<IActionResult> GetConversation(int id, [FromQuery] int messageLimit = 0)
    {
        var current = UserHelper.GetCurrentUser(User);
        // messageLimit defaults to 0 when the query string omits it, and that 0 is passed to the
        // service unchanged.
        var item = await _socialChatService.GetConversationDetailAsync(id, messageLimit, current.UserId);
        // A null detail becomes a 404 whose body is still a BaseResult, so clients can read
        // Message the same way as for 200 refusals.
        if (item == null) return NotFound(new BaseResult { Result = Result.BussinessIssue, Message = "Không tìm thấy hội thoại." });
        return Ok(item);
    }

    [HttpGet("conversation/{id:int}/older-messages")]
    [Authorize(Roles = "ChatConversation.GetById")]
    public async Task<IActionResult> GetOlderMessages(
        int id,
        [FromQuery] int beforeMessageId = 0,
        [FromQuery] int limit = 0)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Both cursors default to 0 and reach the service as given; the same null-to-404 mapping
        // as GetConversation applies.
        var item = await _socialChatService.GetOlderMessagesAsync(id, beforeMessageId, limit, current.UserId);
        if (item == null) return NotFound(new BaseResult { Result = Result.BussinessIssue, Message = "Không tìm thấy hội thoại." });
        return Ok(item);
    }

    [HttpPost("conversation/{id:int}/mark-read")]
    [Authorize(Roles = "ChatConversation.GetById")]
    public async Task<IActionResult> MarkRead(int id)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Only the ChatConversation.GetById role is required here, the same role that allows
        // reading the conversation.
        return Ok(await _socialChatService.MarkConversationReadAsync(id, current.UserId, current.UserName));
    }

    [HttpPost("conversation/{id:int}/sync-history")]
    [Authorize(Roles = "ChatConversation.GetById")]
    public async Task<IActionResult> SyncHistory(int id)
    {
        var current = UserHelper.GetCurrentUser(User);
        // HttpContext.RequestAborted is passed along so the sync can observe the client
        // disconnecting and stop early.
        return Ok(await _historySyncService.SyncConversationAsync(id, current.UserId, current.UserName, HttpContext.RequestAborted));
    }

    /// <summary>
    /// Trả về các quyền behavior của user hiện tại để frontend quyết định render nút.
    /// </summary>
    [HttpGet("nav-permissions")]
    public async Task<IActionResult> GetNavPermissions()
    {
        // This action carries no Roles list, so any authenticated user can call it; the flags are
        // worked out from the resolved roles rather than from the role claims checked by the
        // Authorize attributes.
        var current = UserHelper.GetCurrentUser(User);
        // Roles are loaded through IUserRoleResolver for the current user id before
        // ChatNavPermissions.Resolve turns them into flags.
        var roles = await _roleResolver.GetRolesAsync(current.UserId);
        var flags = ChatNavPermissions.Resolve(roles);
        // Each flag is copied by hand into a camelCase anonymous object, so a new property on the
        // flags type reaches the frontend only if it is added here too.
        return Ok(new
        {
            canViewDistribution = flags.CanViewDistribution,
            canOpenChannelPage = flags.CanOpenChannelPage,
            canManageChannels = flags.CanManageChannels,
            canUpdateAssignmentSettings = flags.CanUpdateAssignmentSettings,
            canUseQuickReplies = flags.CanUseQuickReplies,
            canManageSharedQuickReplies = flags.CanManageSharedQuickReplies,
            canCreateCustomer = flags.CanCreateCustomer,
            canCreateOrder = flags.CanCreateOrder,
        });
    }

    [HttpGet("unread-count")]
    [Authorize(Roles = "ChatConversation.Search")]
    public async Task<IActionResult> GetUnreadCount()
    {
        var current = UserHelper.GetCurrentUser(User);
        // The count is wrapped as { totalUnread } instead of being returned as a bare number.
        var total = await _socialChatService.GetTotalUnreadAsync(current.UserId);
        return Ok(new { totalUnread = total });
    }

    [HttpPost("send")]
    [Authorize(Roles = "ChatConversation.Send")]
    public async Task<IActionResult> Send([FromBody] SendChatMessageModel model)
    {
        // Any exception from reading the user or from sending becomes a 400 carrying the exception
        // message; most other actions in this controller have no such catch.
        try
        {
            var current = UserHelper.GetCurrentUser(User);
            // The content type is fixed to Text, so this endpoint cannot send images; those go
            // through SendImage.
            var request = new SendChatMessageParam
            {
                ConversationId = model.ConversationId,
                ContentType = Lada.Framework.Data.Enums.ChatContentType.Text,
                Content = model.Content,
                ReplyToMessageId = model.ReplyToMessageId
            };
            return Ok(await _socialChatService.SendMessageAsync(request, current.UserId, current.UserName));
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("send-reaction")]
    [Authorize(Roles = "ChatConversation.Send")]
    public async Task<IActionResult> SendReaction([FromBody] SendChatReactionModel model)
    {
        try
        {
            var current = UserHelper.GetCurrentUser(User);
            // The reaction is forwarded with the conversation, message and emoji from the body,
            // and the sender identity comes from the claims.
            return Ok(await _socialChatService.SendReactionAsync(
                model.ConversationId, model.MessageId, model.Emoji, current.UserId, current.UserName));
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("send-image")]
    [Authorize(Roles = "ChatConversation.Send")]
    [RequestSizeLimit(4 * 1024 * 1024)]
    public async Task<IActionResult> SendImage([FromForm] SendChatImageModel model)
    {
        try
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Permission is checked before SaveImageAsync, so a refused request returns before any
            // save call is made.
            var authz = await _socialChatService.EnsureCanSendAsync(model.ConversationId, currentUser.UserId);
            // A failed check is returned as-is with status 200, keeping the service's own Result
            // and Message.
            if (authz.Result != Result.Success) return Ok(authz);
            var saved = await _chatAttachmentService.SaveImageAsync(model.File, null);
            // When the save fails without an error text, a fixed fallback message is used instead.
            if (!saved.Success) return Ok(new BaseResult { Result = Result.BussinessIssue, Message = saved.Error ?? "Không lưu được ảnh." });
            // The stored file's system path and public URL both go into the message parameter, and
            // the caption becomes the text content.
            var request = new SendChatMessageParam
            {
                ConversationId = model.ConversationId,
                ContentType = Lada.Framework.Data.Enums.ChatContentType.Image,
                Content = model.Caption,
                LocalImagePath = saved.SystemPath,
                PublicUrl = saved.Url
            };
            return Ok(await _socialChatService.SendMessageAsync(request, currentUser.UserId, currentUser.UserName));
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("send-quick-reply")]
    [Authorize(Roles = "ChatConversation.Send")]
    public async Task<IActionResult> SendQuickReply([FromBody] SendQuickReplyModel model)
    {
        try
        {
            var current = UserHelper.GetCurrentUser(User);
            // The body model goes to the quick reply service unchanged; exceptions are mapped to
            // 400 just as in Send.
            return Ok(await _quickReplyService.SendAsync(model, current.UserId, current.UserName));
        }
        catch (Exception ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("customer/suggest")]
    [Authorize(Roles = "ChatConversation.LinkCustomer")]
    public async Task<IActionResult> SuggestCustomers([FromQuery] string keyword = "")
    {
        var current = UserHelper.GetCurrentUser(User);
        // A null keyword, for example when the query parameter is present but empty, is turned
        // into an empty string before searching, and the caller's id scopes the results.
        var rows = await _customerService.Suggest(keyword ?? string.Empty, current.UserId);
        // Only Id, FullName and PhoneNumber of each match are projected into
        // ChatCustomerOptionItem.
        return Ok(rows.Select(x => new ChatCustomerOptionItem
        {
            Id = x.Id,
            FullName = x.FullName,
            PhoneNumber = x.PhoneNumber
        }));
    }

    [HttpPost("conversation/link-customer")]
    [Authorize(Roles = "ChatConversation.LinkCustomer")]
    public async Task<IActionResult> LinkCustomer([FromBody] LinkChatCustomerModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // The customer search is re-run with the keyword sent in the body and the caller's id, and
        // the link is allowed only when CustomerId is among the matches; if keyword "" returns
        // customers 3 and 8 and CustomerId is 42, the request is refused.
        var allowed = await _customerService.Suggest(model.CustomerKeyword ?? string.Empty, current.UserId);
        if (!allowed.Any(c => c.Id == model.CustomerId))
            return Ok(new BaseResult { Result = Result.BussinessIssue, Message = "Không gắn được: khách hàng này nằm ngoài phạm vi bạn được phép tra cứu." });
        // WriteContact is forwarded as given to the service.
        return Ok(await _socialChatService.LinkCustomerAsync(model.ConversationId, model.CustomerId, model.WriteContact, current.UserId, current.UserName));
    }

    [HttpPost("conversation/{id:int}/unlink-customer")]
    [Authorize(Roles = "ChatConversation.LinkCustomer")]
    public async Task<IActionResult> UnlinkCustomer(int id)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Unlinking needs only the role; the customer search scope applies to linking, not to
        // unlinking.
        return Ok(await _socialChatService.UnlinkCustomerAsync(id, current.UserId, current.UserName));
    }

    [HttpGet("staff/suggest")]
    [Authorize(Roles = "ChatConversation.Assign,ChatConversation.Transfer,ChatDistribution.Manage,ChatAgentPresence.ManageOthers")]
    public async Task<IActionResult> SuggestStaff([FromQuery] string keyword = "", [FromQuery] int chatChannelId = 0)
    {
        var current = UserHelper.GetCurrentUser(User);
        // The caller's data access scope decides below which id filter and which extra arguments
        // the staff directory receives.
        var scope = await _userService.GetDataAccessScopeAsync(current.UserId);
        // Restricted staff ids are looked up even when chatChannelId is 0, and the ViewOwn arm
        // does not use them.
        var restrictedIds = await _channelStaffService.GetRestrictedStaffIdsAsync(chatChannelId);

        IReadOnlyCollection<int>? ownScopeIds = null;
        if (scope == Lada.Framework.Data.Enums.DataAccessScope.ViewOwn)
        {
            // With no channel (chatChannelId 0 or less) the active list is empty, and the rule is
            // then evaluated against an empty list.
            var activeLocal = chatChannelId > 0
                ? await _channelStaffService.GetActiveStaffIdsAsync(chatChannelId)
                : new List<int>();
            // The current user id is passed as both user arguments to CungDanhSachPhuTrach; if it
            // fails the caller sees only themself, otherwise themself plus the channel's active
            // staff, so for user 7 and active staff [4, 9] the filter becomes [7, 4, 9].
            if (!ChatTransferScopeRules.CungDanhSachPhuTrach(activeLocal, current.UserId, current.UserId))
                ownScopeIds = [current.UserId];
            else
                ownScopeIds = [current.UserId, .. activeLocal];
        }

        // ViewTeam passes the caller's id as the second argument, ViewOwn and ViewAll pass none,
        // and any other scope value passes it as the third argument, so each scope narrows the
        // directory differently.
        var items = scope switch
        {
            Lada.Framework.Data.Enums.DataAccessScope.ViewTeam =>
                await _staffDirectory.SuggestAsync(keyword, current.UserId, null, restrictedIds),
            Lada.Framework.Data.Enums.DataAccessScope.ViewOwn =>
                await _staffDirectory.SuggestAsync(keyword, null, null, ownScopeIds),
            Lada.Framework.Data.Enums.DataAccessScope.ViewAll =>
                await _staffDirectory.SuggestAsync(keyword, null, null, restrictedIds),
            _ => await _staffDirectory.SuggestAsync(keyword, null, current.UserId, restrictedIds),
        };

        return Ok(items);
    }

    [HttpPost("conversation/assign")]
    [Authorize(Roles = "ChatConversation.Assign,ChatDistribution.Manage")]
    public async Task<IActionResult> Assign([FromBody] AssignChatConversationModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // The scope check runs only for a positive staff id; a null or non-positive
        // AssignedStaffId skips it and reaches AssignConversationAsync unchanged.
        if (model.AssignedStaffId.HasValue && model.AssignedStaffId.Value > 0
            && !await IsStaffInMyScopeAsync(model.AssignedStaffId.Value, current.UserId, model.ConversationId))
        {
            return Ok(new BaseResult
            {
                Result = Result.BussinessIssue,
                Message = "Không phân công được: nhân viên này nằm ngoài phạm vi bạn được phép chọn.",
            });
        }
        // The service receives the nullable staff id as sent, not only the checked value.
        return Ok(await _socialChatService.AssignConversationAsync(
            model.ConversationId,
            model.AssignedStaffId,
            current.UserId,
            current.UserName));
    }

    [HttpPost("conversation/release")]
    [Authorize(Roles = "ChatConversation.Release")]
    public async Task<IActionResult> Release([FromBody] ReleaseChatConversationModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Release performs no staff scope check; reason and note are forwarded as given.
        return Ok(await _socialChatService.ReleaseConversationAsync(
            model.ConversationId,
            model.Reason,
            model.Note,
            current.UserId,
            current.UserName));
    }

    [HttpPost("conversation/transfer")]
    [Authorize(Roles = "ChatConversation.Transfer")]
    public async Task<IActionResult> Transfer([FromBody] TransferChatConversationModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // Unlike Assign, the target is always checked, so a ToStaffId of 0 or less is refused here
        // because IsStaffInMyScopeAsync returns false for it.
        if (!await IsStaffInMyScopeAsync(model.ToStaffId, current.UserId, model.ConversationId))
        {
            return Ok(new BaseResult
            {
                Result = Result.BussinessIssue,
                Message = "Không chuyển được: nhân viên này nằm ngoài phạm vi bạn được phép chọn.",
            });
        }
        return Ok(await _socialChatService.TransferConversationAsync(
            model.ConversationId,
            model.ToStaffId,
            model.Reason,
            model.Note,
            current.UserId,
            current.UserName));
    }

    [HttpPost("conversation/revoke-read-access")]
    [Authorize(Roles = "ChatConversation.Transfer,ChatDistribution.Manage")]
    public async Task<IActionResult> RevokeReadAccess([FromBody] RevokeChatReadAccessModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // No staff scope check runs before revoking; the service gets the staff id straight from
        // the body.
        return Ok(await _socialChatService.RevokeReadAccessAsync(
            model.ConversationId,
            model.StaffId,
            model.Reason,
            model.Note,
            current.UserId,
            current.UserName));
    }

    [HttpGet("conversation/{id:int}/assignments")]
    [Authorize(Roles = "ChatConversation.GetById")]
    public async Task<IActionResult> GetAssignments(int id)
    {
        var current = UserHelper.GetCurrentUser(User);
        // The caller's id is passed along so the history is read for that user.
        var items = await _socialChatService.GetAssignmentHistoryAsync(id, current.UserId);
        return Ok(items);
    }

    [HttpPost("distribution/queue")]
    [Authorize(Roles = "ChatDistribution.Manage,ChatConversation.ViewChannel")]
    public async Task<IActionResult> SearchQueue(SmartTableParam model)
    {
        var current = UserHelper.GetCurrentUser(User);
        return Ok(await _socialChatService.SearchQueueAsync(model, current.UserId));
    }

    /// <summary>
    /// Decides whether the caller may hand a conversation to staffId: non-positive ids fail at
    /// once, choosing oneself skips the scope lookup, and any other staff member is checked by the
    /// caller's data access scope.
    /// </summary>
    private async Task<bool> IsStaffInMyScopeAsync(int staffId, int currentUserId, int conversationId)
    {
        if (staffId <= 0) return false;
        // For self-assignment the caller's id goes in the third argument of IsAssignableAsync, so
        // the scope is never read on this path.
        if (staffId == currentUserId) return await _staffDirectory.IsAssignableAsync(staffId, null, currentUserId, null);
        var scope = await _userService.GetDataAccessScopeAsync(currentUserId);
        // Scopes other than ViewTeam, ViewOwn and ViewAll are refused, while SuggestStaff's
        // default arm still lists staff for them.
        return scope switch
        {
            Lada.Framework.Data.Enums.DataAccessScope.ViewTeam => await _staffDirectory.IsAssignableAsync(staffId, currentUserId, null, null),
            Lada.Framework.Data.Enums.DataAccessScope.ViewOwn => await LaDongNghiepCungKenhAsync(staffId, currentUserId, conversationId),
            Lada.Framework.Data.Enums.DataAccessScope.ViewAll => await _staffDirectory.IsAssignableAsync(staffId, null, null, null),
            _ => false,
        };
    }

    /// <summary>
    /// Used for ViewOwn callers: the target must share the conversation channel's peer list with
    /// the caller before the directory is asked.
    /// </summary>
    private async Task<bool> LaDongNghiepCungKenhAsync(int staffId, int currentUserId, int conversationId)
    {
        // Peers come from the conversation's channel, not from a channel id supplied by the
        // client.
        var peerIds = await _channelStaffService.GetChannelPeerIdsOfConversationAsync(conversationId);
        // CungDanhSachPhuTrach is given the caller and the target together; if it fails, the
        // directory is never called.
        if (!ChatTransferScopeRules.CungDanhSachPhuTrach(peerIds, currentUserId, staffId)) return false;
        // The same peer list is then passed as the id filter, so the target must be assignable
        // within it.
        return await _staffDirectory.IsAssignableAsync(staffId, null, null, peerIds);
    }

    [HttpPost("conversation/status")]
    [Authorize(Roles = "ChatConversation.Close")]
    public async Task<IActionResult> ChangeStatus([FromBody] ChangeChatStatusModel model)
    {
        var current = UserHelper.GetCurrentUser(User);
        // The ChatConversation.Close role guards the endpoint, and whatever Status the body
        // carries is forwarded to ChangeStatusAsync.
        return Ok(await _socialChatService.ChangeStatusAsync(model.ConversationId, model.Status, current.UserId, current.UserName));
    }
}
