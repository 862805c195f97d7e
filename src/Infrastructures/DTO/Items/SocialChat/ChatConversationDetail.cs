/*
 * Builds what a chat window renders: a conversation summary, a page of messages and a separate
 * total message count. ChatDtoMapper.ToItem turns a ChatConversation entity into
 * ChatConversationItem. It combines the entity with the messenger resolved for its platform
 * (capability flags, reaction emojis, reply window), a staff name and write permission supplied by
 * the caller, and an optional waiting context. For pool channels, that context yields waiting
 * minutes and an overdue flag. Messages map field by field, with the quote block passed in already
 * built, and BuildPreview gives blank content a bracketed label by content type.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;

/// <summary>
/// Chi tiết một hội thoại để render khung chat.
/// </summary>
public class ChatConversationDetail
{
    public ChatConversationItem Conversation { get; set; } = new();
    public List<ChatMessageItem> Messages { get; set; } = new();
    /// <summary>
    /// Set apart from Messages, so it can report a count that differs from the number of messages
    /// in the list.
    /// </summary>
    public int TotalMessages { get; set; }
}

public class ChatConversationItem
{
    public int Id { get; set; }
    public SocialPlatform Platform { get; set; }
    public string PlatformStr { get; set; } = string.Empty;
    public int ChatChannelId { get; set; }
    public string ChannelName { get; set; } = string.Empty;
    public string ExternalUserId { get; set; } = string.Empty;
    public string ExternalUserName { get; set; } = string.Empty;
    public bool IsAnonymous { get; set; }
    public string? AvatarUrl { get; set; }
    public int? CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int? AssignedStaffId { get; set; }
    public string AssignedStaffName { get; set; } = string.Empty;
    public ChatConversationStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public string LastMessage { get; set; } = string.Empty;
    public DateTimeOffset? LastMessageAt { get; set; }
    public DateTimeOffset? LastInboundAt { get; set; }
    /// <summary>Số giờ còn lại trong cửa sổ gửi miễn phí; null = khách chưa nhắn hoặc không xác định được nền tảng.</summary>
    public double? ReplyWindowHoursLeft { get; set; }
    public int UnreadCount { get; set; }
    public bool SupportsReadReceipt { get; set; }
    public bool SupportsQuotedReply { get; set; }
    public bool SupportsReaction { get; set; }
    /// <summary>
    /// Defaults to an empty array and stays empty when no messenger is resolved.
    /// </summary>
    public IReadOnlyList<string> ReactionEmojis { get; set; } = Array.Empty<string>();
    public bool SupportsHistorySync { get; set; }
    /// <summary>
    /// Người xem có thể NHẮN TIN được hay không.
    /// </summary>
    public bool CanWrite { get; set; }

    /// <summary>Kênh đang theo pool hay do super/kênh gán tay — quyết định SLA có áp dụng.</summary>
    public ChatAssignmentMode? AssignmentMode { get; set; }
    /// <summary>
    /// Left empty when AssignmentMode is null.
    /// </summary>
    public string AssignmentModeStr { get; set; } = string.Empty;
    /// <summary>
    /// Số phút LÀM VIỆC đã trôi kể từ khi khách hỏi mà vẫn chưa được trả lời.
    /// Null = kênh tay, hoặc đã được trả lời.
    /// </summary>
    public double? WaitingWorkingMinutes { get; set; }
    /// <summary>Đã quá hạn nhắc theo luật kênh.</summary>
    public bool WaitingOverdue { get; set; }
}

public static class ChatDtoMapper
{
    /// <summary>
    /// A null messengerResolver, or a platform that resolves to no messenger, turns every Supports
    /// flag false, leaves ReactionEmojis empty and makes ReplyWindowHoursLeft null.
    /// assignedStaffName is used only while AssignedStaffId has a value, and a null name becomes
    /// empty. History sync is also forced off for anonymous conversations, even when the messenger
    /// supports it.
    /// </summary>
    public static ChatConversationItem ToItem(
        ChatConversation conversation,
        Infrastructures.Services.SocialChat.Messengers.IPlatformMessengerResolver messengerResolver,
        DateTimeOffset now,
        string assignedStaffName,
        Infrastructures.Services.SocialChat.ChatWaitingContext? waiting,
        ChatAssignmentMode? channelMode,
        bool canWrite)
    {
        var messenger = messengerResolver?.Resolve(conversation.Platform);
        // Stays (null, false) unless a waiting context is given and the channel mode is Pool.
        var (waitingCost, overdue) = ResolveWaiting(conversation, now, waiting, channelMode);

        var replyWindowHoursLeft = CalculateReplyWindowHoursLeft(conversation, messenger, now);
        var item = new ChatConversationItem
        {
            Id = conversation.Id,
            Platform = conversation.Platform,
            PlatformStr = EnumHelper.GetDescription(conversation.Platform),
            ChatChannelId = conversation.ChatChannelId,
            ChannelName = conversation.ChatChannel?.Name ?? string.Empty,
            ExternalUserId = conversation.ExternalUserId,
            ExternalUserName = conversation.ExternalUserName,
            IsAnonymous = conversation.IsAnonymous,
            AvatarUrl = conversation.AvatarUrl,
            CustomerId = conversation.CustomerId,
            CustomerName = conversation.Customer?.FullName ?? string.Empty,
            AssignedStaffId = conversation.AssignedStaffId,
            AssignedStaffName = conversation.AssignedStaffId.HasValue ? (assignedStaffName ?? string.Empty) : string.Empty,
            Status = conversation.Status,
            StatusStr = EnumHelper.GetDescription(conversation.Status),
            LastMessage = conversation.LastMessage,
            LastMessageAt = conversation.LastMessageAt,
            LastInboundAt = conversation.LastInboundAt,
            ReplyWindowHoursLeft = replyWindowHoursLeft,
            UnreadCount = conversation.UnreadCount,
            SupportsReadReceipt = messenger?.SupportsReadReceipt ?? false,
            SupportsQuotedReply = messenger?.SupportsQuotedReply(PlatformRecipient.From(conversation)) ?? false,
            SupportsReaction = messenger?.SupportsReaction(PlatformRecipient.From(conversation)) ?? false,
            ReactionEmojis = messenger?.ReactionEmojis ?? Array.Empty<string>(),
            SupportsHistorySync = (messenger?.SupportsHistorySync ?? false) && !conversation.IsAnonymous,
            CanWrite = canWrite,
            AssignmentMode = channelMode,
            AssignmentModeStr = channelMode.HasValue ? EnumHelper.GetDescription(channelMode.Value) : string.Empty,
            WaitingWorkingMinutes = waitingCost,
            WaitingOverdue = overdue,
        };
        return item;
    }

    /// <summary>
    /// Số phút chờ và trạng thái quá hạn; chỉ áp dụng cho kênh theo pool.
    /// </summary>
    private static (double? minutes, bool overdue) ResolveWaiting(
        Lada.Framework.Data.Domains.SocialChat.ChatConversation c,
        DateTimeOffset now,
        Infrastructures.Services.SocialChat.ChatWaitingContext? waiting,
        ChatAssignmentMode? channelMode)
    {
        // A null channelMode fails this test too, so a channel with an unknown mode never gets an
        // SLA figure.
        if (waiting == null || channelMode != ChatAssignmentMode.Pool)
        {
            return (null, false);
        }

        // WaitingSince picks the start moment from the waiting-since time, the assignment time and
        // the status; a null result means there is no open wait, so nothing is reported.
        var since = Infrastructures.Services.SocialChat.ChatSlaRules.WaitingSince(
            c.WaitingSinceAt, c.AssignedAt, c.Status);
        if (!since.HasValue)
        {
            return (null, false);
        }

        // Người đang phụ trách → theo lịch của chính họ. Hàng đợi → theo độ
        // phủ của kênh.
        if (c.AssignedStaffId is > 0)
        {
            // Only the holder's own working hours count. Overdue uses >=, so with RemindMinutes
            // 30, exactly 30 working minutes already counts as overdue.
            var minutes = waiting.HoursOfHolder(c.AssignedStaffId.Value)
                .WorkingMinutesBetween(since.Value, now);
            return (minutes, minutes >= waiting.RemindMinutes);
        }
        // Reached only for conversations whose AssignedStaffId is null or not positive. A channel
        // missing from ChannelCoverage yields no figure rather than zero.
        if (!waiting.ChannelCoverage.TryGetValue(c.ChatChannelId, out var coverage))
        {
            return (null, false);
        }

        // The queue is judged against QueueAlertMinutes, a separate threshold from the
        // RemindMinutes used for assigned conversations.
        var queueMinutes = coverage.CoveredMinutesBetween(since.Value, now);
        return (queueMinutes, queueMinutes >= waiting.QueueAlertMinutes);
    }

    /// <summary>
    /// Copies the message fields straight across. The caller supplies the quoted message already
    /// resolved, so this mapper makes no extra lookup.
    /// </summary>
    public static ChatMessageItem ToItem(ChatMessage message, ChatMessageQuoteItem? replyTo) => new()
    {
        ReplyTo = replyTo,
        Id = message.Id,
        ConversationId = message.ConversationId,
        Direction = message.Direction,
        ContentType = message.ContentType,
        Content = message.Content,
        AttachmentUrl = message.AttachmentUrl,
        ExternalMessageId = message.ExternalMessageId,
        SenderName = message.SenderName,
        SenderStaffId = message.SenderStaffId,
        ExternalSenderAdminId = message.ExternalSenderAdminId,
        CustomerReactionEmoji = message.CustomerReactionEmoji,
        StaffReactionEmoji = message.StaffReactionEmoji,
        StaffReactionByStaffId = message.StaffReactionByStaffId,
        SentAt = message.SentAt,
        DeliveryStatus = message.DeliveryStatus,
        FailureReason = message.FailureReason,
    };

    /// <summary>
    /// Any content that is not blank is returned unchanged and untrimmed. Null, empty or
    /// whitespace-only content falls back to a bracketed label chosen by content type, and any type
    /// not listed gets the generic label.
    /// </summary>
    public static string BuildPreview(string? content, ChatContentType contentType) =>
        !string.IsNullOrWhiteSpace(content)
            ? content
            : contentType switch
            {
                ChatContentType.Image => "[Hình ảnh]",
                ChatContentType.Gif => "[Ảnh động]",
                ChatContentType.File => "[Tệp đính kèm]",
                ChatContentType.Sticker => "[Nhãn dán]",
                ChatContentType.Voice => "[Tin nhắn thoại]",
                ChatContentType.Location => "[Vị trí]",
                ChatContentType.Video => "[Video]",
                ChatContentType.Link => "[Liên kết]",
                ChatContentType.Card => "[Danh thiếp]",
                _ => "[Tin nhắn]",
            };

    private static double? CalculateReplyWindowHoursLeft(
        ChatConversation c,
        IPlatformMessenger? messenger,
        DateTimeOffset now)
    {
        // Null until the customer has sent an inbound message, and also when the platform has no
        // messenger.
        if (!c.LastInboundAt.HasValue || messenger is null)
        {
            return null;
        }

        // The time left is the last inbound message time plus the platform's ReplyWindow, minus
        // now. It is not clamped, so it goes negative once the window has passed.
        var left = c.LastInboundAt.Value + messenger.ReplyWindow - now;
        // Rounded to one decimal. With LastInboundAt at 10:00, a 24-hour window and now at 09:20
        // the next day, 40 minutes are left, which is 0.667 hours and shows as 0.7. At 11:00 the
        // next day it shows -1.0.
        return Math.Round(left.TotalHours, 1);
    }
}

/// <summary>
/// A flat copy of a stored message, plus the optional quote of the message it replies to.
/// </summary>
public class ChatMessageItem
{
    public int Id { get; set; }
    public int ConversationId { get; set; }
    public ChatMessageDirection Direction { get; set; }
    public ChatContentType ContentType { get; set; }
    public string Content { get; set; } = string.Empty;
    public string? AttachmentUrl { get; set; }
    public string? ExternalMessageId { get; set; }
    public ChatMessageQuoteItem? ReplyTo { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public int? SenderStaffId { get; set; }
    public string? ExternalSenderAdminId { get; set; }
    public string? CustomerReactionEmoji { get; set; }
    public string? StaffReactionEmoji { get; set; }
    public int? StaffReactionByStaffId { get; set; }
    public DateTimeOffset SentAt { get; set; }
    public ChatDeliveryStatus DeliveryStatus { get; set; }
    public string? FailureReason { get; set; }
}

/// <summary>Trích nhanh của tin đang được trả lời; giữ đủ để vẽ khối trích dẫn mà không cần một lần tra nữa.</summary>
public class ChatMessageQuoteItem
{
    /// <summary>
    /// Nullable, so a quote can be drawn from its preview and sender fields even without a message
    /// id.
    /// </summary>
    public int? MessageId { get; set; }
    public ChatMessageDirection Direction { get; set; }
    public ChatContentType ContentType { get; set; }
    public string SenderName { get; set; } = string.Empty;
    public string Preview { get; set; } = string.Empty;
}
