/*
 * Pushes chat changes to connected staff browsers through ChatHub groups. Conversation events
 * first resolve the channel's assignment mode. The conversation is then mapped to a DTO with the
 * staff name and waiting context, and the target groups come from ChatRealtimeAudience. Message
 * and delivery events go only to the per-conversation group. Every hub send and every scope
 * revocation catches and logs its own exceptions, so none of these methods throws on a SignalR
 * failure.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Hubs;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Đẩy realtime qua SignalR: nhóm kênh luôn nhận, thêm nhóm nhân viên khi đã giao.
/// </summary>
public class SignalRChatRealtimeNotifier : IChatRealtimeNotifier
{
    private readonly IHubContext<ChatHub> _hubContext;
    private readonly IPlatformMessengerResolver _messengerResolver;
    private readonly IChatStaffDirectory _staffDirectory;
    private readonly IChatQuoteResolver _quoteResolver;
    private readonly IRepository<ChatChannel> _channelRepository;
    /// <summary>
    /// Used only by the two scope-change methods, to remove connections from the rooms they should
    /// no longer hear.
    /// </summary>
    private readonly IChatScopeRevoker _scopeRevoker;
    private readonly IChatWaitingContextProvider _waitingContextProvider;
    private readonly ILogger<SignalRChatRealtimeNotifier> _logger;

    public SignalRChatRealtimeNotifier(
        IHubContext<ChatHub> hubContext,
        IPlatformMessengerResolver messengerResolver,
        IChatStaffDirectory staffDirectory,
        IChatQuoteResolver quoteResolver,
        IRepository<ChatChannel> channelRepository,
        IChatScopeRevoker scopeRevoker,
        IChatWaitingContextProvider waitingContextProvider,
        ILogger<SignalRChatRealtimeNotifier> logger)
    {
        _waitingContextProvider = waitingContextProvider;
        _hubContext = hubContext;
        _messengerResolver = messengerResolver;
        _staffDirectory = staffDirectory;
        _quoteResolver = quoteResolver;
        _channelRepository = channelRepository;
        _scopeRevoker = scopeRevoker;
        _logger = logger;
    }

    /// <summary>Quyền của nhân viên đổi: thu hồi phòng realtime của họ.</summary>
    public async Task ScopeChangedAsync(int userId)
    {
        // Failures are logged as warnings and swallowed. The staff member keeps their current
        // rooms until the next revocation succeeds.
        try
        {
            await _scopeRevoker.RevokeForStaffAsync(userId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không thu hồi được phòng realtime của nhân viên {UserId}", userId);
        }
    }

    /// <summary>Đổi chế độ kênh: thu hồi mọi phòng realtime, không thì vẫn nghe được tin sau khi bị rút.</summary>
    public async Task ChannelScopeChangedAsync(int chatChannelId)
    {
        try
        {
            // Revokes rooms for every connection, not just this channel's, because a mode change
            // can alter which groups any staff member belongs to. The channel id is used only in
            // the log message.
            await _scopeRevoker.RevokeAllAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không thu hồi được phòng realtime sau khi đổi chế độ kênh {ChatChannelId}", chatChannelId);
        }
    }

    public async Task ConversationUpdatedAsync(ChatConversation conversation)
    {
        // The mode is resolved once and reused for both the DTO and the audience, so the two stay
        // consistent.
        ChatAssignmentMode? mode = await ResolveChannelModeAsync(conversation);
        ChatConversationItem item = await ToItemAsync(conversation, mode);
        var groups = ChatRealtimeAudience.Resolve(mode, conversation.ChatChannelId, conversation.AssignedStaffId);
        await SafeSendAsync(() => _hubContext.Clients.Groups(groups).SendAsync("ConversationUpdated", item), "ConversationUpdated", conversation.Id);
    }

    public async Task MessageReceivedAsync(ChatConversation conversation, ChatMessage message)
    {
        ChatAssignmentMode? mode = await ResolveChannelModeAsync(conversation);
        ChatConversationItem conversationItem = await ToItemAsync(conversation, mode);
        ChatMessageQuoteItem? replyTo = await _quoteResolver.ResolveAsync(message);
        ChatMessageItem messageItem = ChatDtoMapper.ToItem(message, replyTo);
        // The message goes to the conversation room first, then the list update goes to the
        // audience groups. Each send has its own try/catch, so a failure in the first send does
        // not stop the second.
        await SafeSendAsync(() => _hubContext.Clients.Group(ChatHub.ConversationGroup(conversation.Id)).SendAsync("ReceiveMessage", messageItem), "ReceiveMessage", conversation.Id);
        var groups = ChatRealtimeAudience.Resolve(mode, conversation.ChatChannelId, conversation.AssignedStaffId);
        await SafeSendAsync(() => _hubContext.Clients.Groups(groups).SendAsync("ConversationUpdated", conversationItem), "ConversationUpdated", conversation.Id);
    }

    /// <summary>Đẩy trạng thái gửi mới của tin vào phòng hội thoại.</summary>
    public async Task DeliveryUpdatedAsync(ChatMessage message)
    {
        // The quoted message is resolved here too, so a delivery update carries the same reply
        // preview as the original push.
        ChatMessageQuoteItem? replyTo = await _quoteResolver.ResolveAsync(message);
        ChatMessageItem item = ChatDtoMapper.ToItem(message, replyTo);
        await SafeSendAsync(() => _hubContext.Clients.Group(ChatHub.ConversationGroup(message.ConversationId)).SendAsync("MessageDeliveryUpdated", item), "MessageDeliveryUpdated", message.ConversationId);
    }

    private async Task<ChatConversationItem> ToItemAsync(ChatConversation conversation, ChatAssignmentMode? channelMode)
    {
        // The timestamp is captured once and passed to both the waiting-context lookup and the
        // mapper, so the elapsed-time values in one item agree with each other.
        DateTimeOffset now = DateTimeOffset.Now;
        return ChatDtoMapper.ToItem(
            conversation,
            _messengerResolver,
            now,
            await _staffDirectory.GetNameAsync(conversation.AssignedStaffId),
            await _waitingContextProvider.GetAsync([conversation], now),
            channelMode,
            true);
    }

    /// <summary>
    /// If the channel is not loaded and no row matches ChatChannelId, the query returns null.
    /// Resolve then treats null as a mode other than assign-only and targets the channel group.
    /// </summary>
    private async Task<ChatAssignmentMode?> ResolveChannelModeAsync(ChatConversation conversation)
    {
        // Dùng kênh đã nạp sẵn nếu có, không thì tra thẳng chế độ của kênh.
        return conversation.ChatChannel?.AssignmentMode
            ?? await _channelRepository.Query()
                .Where(c => c.Id == conversation.ChatChannelId)
                .Select(c => (ChatAssignmentMode?)c.AssignmentMode)
                .FirstOrDefaultAsync();
    }

    /// <summary>Đẩy realtime là phụ, không ném lỗi ra ngoài: DB đã lưu thì chỗ gọi không được nổ.</summary>
    private async Task SafeSendAsync(Func<Task> send, string eventName, int conversationId)
    {
        try
        {
            // The delegate defers the hub call until it runs inside this try block, so exceptions
            // thrown while the send starts are also caught.
            await send();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không đẩy được sự kiện {EventName} của hội thoại {ConversationId} qua SignalR", eventName, conversationId);
        }
    }
}
