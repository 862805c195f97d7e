/*
 * Sends staff messages and reactions from a chat conversation out to its external platform. It
 * records the local outcome and pushes realtime updates. SendMessageAsync checks scope, content,
 * channel and messenger. It then resolves any quoted message and stores the outbound message and
 * conversation changes before calling the platform. Afterwards it marks the message failed, or
 * records the platform's message id without moving a receipt status backwards. SendReactionAsync
 * follows the same scope, channel and messenger checks, toggles the staff reaction on one stored
 * message, and saves it from a fresh read once the platform accepts.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <inheritdoc cref="ISocialChatService" />
public partial class SocialChatService : ISocialChatService
{
    /// <inheritdoc />
    public async Task<BaseResult> SendMessageAsync(SendChatMessageParam param, int userId, string userName)
    {
        // forWrite makes a conversation the user can only read count as not found.
        var conversation = await LoadConversationInScopeAsync(param.ConversationId, userId, forWrite: true);
        if (conversation == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Không tìm thấy hội thoại."
            };

        // Any other content type is refused before any lookup on the channel or messenger; an
        // image may carry empty content, since only text is checked for blank content below.
        if (param.ContentType is not (ChatContentType.Text or ChatContentType.Image))
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Chỉ gửi được tin văn bản hoặc hình ảnh."
            };
        if (param.ContentType == ChatContentType.Text && string.IsNullOrWhiteSpace(param.Content))
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Nội dung tin nhắn trống."
            };

        // The checks run in a fixed order and the first failure is returned, so a missing
        // conversation is reported before a bad content type or an unusable channel.
        var (channel, channelError) = await ResolveSendableChannelAsync(conversation);
        if (channelError != null)
            return channelError;

        var messenger = _messengerResolver.Resolve(conversation.Platform);
        if (messenger == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = $"Hệ thống chưa hỗ trợ gửi tin ra nền tảng {conversation.Platform}."
            };

        // Người nhận lấy từ chính hội thoại, không do yêu cầu gửi tin quyết định.
        var recipient = PlatformRecipient.From(conversation);

        // Resolving the quote can fail on its own, and then nothing is stored.
        var (quotedExternalMessageId, quoteError) =
            await ResolveReplyTargetAsync(param, conversation, messenger, recipient);
        if (quoteError != null)
            return quoteError;

        var sentAt = DateTimeOffset.Now;
        // The message is stored as Sent before the platform is called, so it exists locally even
        // if the send then fails; the failure branch below downgrades it.
        var message = new ChatMessage
        {
            ConversationId = conversation.Id,
            Direction = ChatMessageDirection.Outbound,
            ContentType = param.ContentType,
            Content = param.Content ?? string.Empty,
            AttachmentUrl = Truncate(param.PublicUrl, 1000),
            AttachmentSystemPath = Truncate(param.LocalImagePath, 500),
            ReplyToExternalMessageId = Truncate(quotedExternalMessageId, 128),
            SenderName = Truncate(userName, 255) ?? string.Empty,
            SenderStaffId = userId > 0 ? userId : null,
            SentAt = sentAt,
            DeliveryStatus = ChatDeliveryStatus.Sent,
            CreatedTime = sentAt,
            UpdatedTime = sentAt,
            CreatedBy = userId,
            UpdatedBy = userId,
            CreatedByUserName = userName,
            UpdatedByUserName = userName
        };
        await _messageRepository.InsertAsync(message);

        // The conversation preview and timestamps are updated before the send too, so a failed
        // send still moves the conversation.
        conversation.LastMessage = Truncate(ChatDtoMapper.BuildPreview(message.Content, message.ContentType), 500)
                                   ?? string.Empty;
        conversation.LastMessageAt = sentAt;
        // A userId of zero or less records no staff reply time, no first response and no
        // SenderStaffId.
        if (userId > 0)
        {
            conversation.LastStaffReplyAt = sentAt;
            // Chỉ nhận lần trả lời đầu tiên; các lần sau không ghi đè.
            if (conversation.FirstResponseAt is null) conversation.FirstResponseAt = sentAt;
        }

        // Outbound activity clears the waiting marker; only Unassigned and Resolved move to
        // PendingUser, and any other status stays as it is.
        conversation.WaitingSinceAt = null;
        if (conversation.Status is ChatConversationStatus.Unassigned or ChatConversationStatus.Resolved)
            conversation.Status = ChatConversationStatus.PendingUser;
        conversation.UpdatedTime = sentAt;
        conversation.UpdatedBy = userId;
        conversation.UpdatedByUserName = userName;
        await _conversationRepository.UpdateAsync(conversation);

        // An image sends its content, local path and public URL and takes no quoted id; only text
        // passes the quoted external message id.
        var sendResult = param.ContentType == ChatContentType.Image
            ? await messenger.SendImageAsync(channel, recipient, param.Content, param.LocalImagePath, param.PublicUrl)
            : await messenger.SendTextAsync(channel, recipient, param.Content ?? string.Empty,
                quotedExternalMessageId);

        // A failure is saved on the message row, and the caller gets the platform error as the
        // result further down.
        if (!sendResult.Success)
        {
            message.DeliveryStatus = ChatDeliveryStatus.Failed;
            message.FailureReason = Truncate(sendResult.Error, 500);
            message.UpdatedTime = DateTimeOffset.Now;
            await _messageRepository.UpdateAsync(message);
            _logger.LogWarning(
                "Gửi tin {MessageId} của hội thoại {ConversationId} qua {Platform} thất bại: {Error}", message.Id,
                conversation.Id, conversation.Platform, sendResult.Error);
        }
        else if (!string.IsNullOrEmpty(sendResult.ExternalMessageId))
        {
            // The id is what later receipts match on to find this message.
            message.ExternalMessageId = Truncate(sendResult.ExternalMessageId, 128);
            message.UpdatedTime = DateTimeOffset.Now;
            // Biên lai có thể đã tới trước khi ta kịp ghi — khi đó đừng lùi trạng thái về "sent".
            var currentStatus = await _messageRepository.Query()
                .Where(m => m.Id == message.Id).Select(m => m.DeliveryStatus).FirstOrDefaultAsync();
            // If the row is missing, FirstOrDefaultAsync yields the enum's default value. For
            // example, if a receipt already wrote a status that DeliveryRank ranks above Sent,
            // that stored status is kept rather than overwritten.
            if (DeliveryRank(currentStatus) > DeliveryRank(message.DeliveryStatus))
                message.DeliveryStatus = currentStatus;
            await _messageRepository.UpdateAsync(message);
        }
        else
        {
            // Gửi đi được mà nền tảng không trả về định danh tin nhắn thì tin này sẽ không bao giờ
            // khớp được khi biên lai tới.
            _logger.LogWarning(
                "Nền tảng {Platform} không trả về định danh tin nhắn cho tin {MessageId} — tin này sẽ không nhận được cập nhật đã nhận/đã xem",
                conversation.Platform, message.Id);
        }

        // Gửi lỗi vẫn được thông báo để nhân viên biết.
        await _realtimeNotifier.MessageReceivedAsync(conversation, message);
        // Both notifications fire on every path that reaches here, success or failure.
        await _realtimeNotifier.ConversationUpdatedAsync(conversation);

        // On success Result is left at its default and only the message is set; on failure the
        // platform error is used, or a generic rejection text if it is null.
        return sendResult.Success
            ? new BaseResult { Message = "Đã gửi tin nhắn." }
            : new BaseResult { Result = Result.Failed, Message = sendResult.Error ?? "Nền tảng từ chối tin nhắn." };
    }

    /// <inheritdoc />
    public async Task<BaseResult> SendReactionAsync(int conversationId, int messageId, string emoji, int userId,
        string userName)
    {
        // Same write-scope lookup as for sending, so a read-only conversation is reported as not
        // found.
        var conversation = await LoadConversationInScopeAsync(conversationId, userId, forWrite: true);
        if (conversation == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Không tìm thấy hội thoại."
            };

        var (channel, channelError) = await ResolveSendableChannelAsync(conversation);
        if (channelError != null)
            return channelError;

        var messenger = _messengerResolver.Resolve(conversation.Platform);
        if (messenger == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = $"Hệ thống chưa hỗ trợ gửi tin ra nền tảng {conversation.Platform}."
            };
        var recipient = PlatformRecipient.From(conversation);
        // Support is judged per recipient, not just per platform, so some conversations on a
        // platform may refuse reactions.
        if (!messenger.SupportsReaction(recipient))
            return new BaseResult
            {
                Result = Result.Failed,
                Message = $"Hội thoại này trên nền tảng {conversation.Platform} không thả được biểu tượng cảm xúc."
            };

        // Matching on both ids keeps a message from another conversation out of reach even when
        // its id is known.
        var message = await _messageRepository.Query()
            .FirstOrDefaultAsync(m => m.Id == messageId && m.ConversationId == conversation.Id);
        if (message == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Không tìm thấy tin nhắn trong hội thoại này."
            };

        // Without a platform id there is nothing on the platform to react to, which covers failed
        // sends and sends that returned no id.
        if (string.IsNullOrEmpty(message.ExternalMessageId))
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Tin nhắn này chưa được nền tảng ghi nhận nên không thả được biểu tượng cảm xúc."
            };

        // Empty emoji, or the same emoji as the current staff reaction, means removal. With
        // current 👍, sending 👍 removes it, while sending ❤ replaces it.
        var isRemove = string.IsNullOrEmpty(emoji) || message.StaffReactionEmoji == emoji;
        var sendResult = await messenger.SendReactionAsync(channel, recipient, message.ExternalMessageId, emoji,
            isRemove);
        if (!sendResult.Success)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = sendResult.Error ?? "Nền tảng từ chối biểu tượng cảm xúc."
            };

        // Đọc lại trước khi ghi: trong lúc chờ nền tảng trả lời, tin có thể đã được cập nhật.
        // Ghi từ bản đang cầm sẽ ghi đè lên kết quả vừa tới.
        var moiNhat = await _messageRepository.Query()
            .FirstOrDefaultAsync(m => m.Id == message.Id);
        // The platform has already applied the reaction at this point, yet the caller still gets a
        // failure if the row is gone.
        if (moiNhat == null)
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Tin nhắn vừa bị xoá."
            };
        // Only the reaction fields and audit fields are set on the fresh copy, so other changes
        // made meanwhile survive.
        moiNhat.StaffReactionEmoji = isRemove ? null : emoji;
        // The staff id is cleared on removal and also when userId is zero or less.
        moiNhat.StaffReactionByStaffId = isRemove ? null : userId > 0 ? userId : null;
        moiNhat.UpdatedTime = DateTimeOffset.Now;
        moiNhat.UpdatedBy = userId;
        moiNhat.UpdatedByUserName = userName;
        await _messageRepository.UpdateAsync(moiNhat);
        message = moiNhat;

        // The delivery notification is raised only after a successful platform call and a
        // successful save; earlier failures return without notifying.
        await _realtimeNotifier.DeliveryUpdatedAsync(message);
        return new BaseResult { Message = isRemove ? "Đã gỡ biểu tượng cảm xúc." : "Đã thả biểu tượng cảm xúc." };
    }
}
