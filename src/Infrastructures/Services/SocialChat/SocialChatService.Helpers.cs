using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Bản triển khai của <see cref="ISocialChatService"/>. Điểm đi vào duy nhất phía inbox của
/// chức năng chat đa kênh: nhận tin của khách từ webhook (<see cref="HandleInboundWebhookAsync"/>)
/// và gửi tin của nhân viên ra kênh gốc (<see cref="SendStaffMessageAsync"/>), đồng thời trả lời các
/// truy vấn từ REST đến SignalR (danh sách hội thoại, nội dung tin, nhãn).
/// </summary>
public partial class SocialChatService : ISocialChatService
{
    /// <summary>
    /// Khoảng thời gian tối đa giữa lúc hệ thống gửi tin và lúc webhook phát lại sự kiện OA.
    /// Trùng nội dung trong khoảng này mới được coi là tin của chính mình (ADR-3.1).
    /// </summary>
    private static readonly TimeSpan OutboundEchoWindow = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Non-positive limits fall back to the default, and anything above the cap is clamped to
    /// MaxMessageLimit. Values in between pass through unchanged.
    /// </summary>
    private static int NormalizeMessageLimit(int limit)
    {
        if (limit <= 0)
        {
            return DefaultMessageLimit;
        }

        return limit > MaxMessageLimit ? MaxMessageLimit : limit;
    }

    /// <summary>
    /// Điền tên người nhận hội thoại cho từng dòng. Dán lên trên dữ liệu đã truy vấn xong,
    /// không ghép join vào câu truy vấn (ADR-4.4).
    /// </summary>
    private async Task FillAssignedStaffNamesAsync(IEnumerable<ChatConversationItem> items)
    {
        // A null input and an input with no assigned staff both return before the directory is
        // called, so no lookup is made for an empty set.
        var rows = items?.Where(i => i.AssignedStaffId.HasValue).ToList();
        if (rows == null || rows.Count == 0)
        {
            return;
        }

        var names = await _staffDirectory.GetNamesAsync(rows.Select(r => r.AssignedStaffId));
        foreach (var row in rows)
        {
            // Staff ids the directory does not return get an empty string instead of staying null,
            // so every assigned row ends up with a non-null name.
            row.AssignedStaffName = names.TryGetValue(row.AssignedStaffId!.Value, out var name) ? name : string.Empty;
        }
    }

    /// <summary>
    /// Dịch thực thể tin nhắn sang DTO và dán kèm tin được trả lời (Quick 33, ADR-33.2/3).
    /// Trích dẫn được giải ở đây một lượt thay vì kéo cả hội thoại lên.
    /// </summary>
    private async Task<List<ChatMessageItem>> ToMessageItemsAsync(
        int conversationId,
        List<Lada.Framework.Data.Domains.SocialChat.ChatMessage> messages)
    {
        // The quotes are resolved for the whole batch in a single call. GetValueOrDefault below
        // gives null for messages that quote nothing or whose quote was not resolved.
        var quotes = await _quoteResolver.ResolveManyAsync(conversationId, messages);

        return messages
            .Select(m => ChatDtoMapper.ToItem(m,
                quotes.GetValueOrDefault(m.Id)))
            .ToList();
    }

    /// <summary>
    /// Tìm kênh một hội thoại trỏ vào và kiểm tra sẵn sàng gửi (kênh vẫn tồn tại, đang bật, và
    /// hội thoại ẩn danh còn giữ mã hội thoại do Zalo cấp). Dùng chung cho gửi thường và gửi theo
    /// mẫu thông báo chủ động. Trả về lỗi nghiệp vụ qua <c>BaseResult</c> khi không gửi thêm được.
    /// </summary>
    private async Task<(ChatChannel Channel, Lada.Framework.DTO.BaseResult Failure)> ResolveSendableChannelAsync(
        ChatConversation conversation)
    {
        // The lookup is by id only, with no IsActive filter, so a disabled channel is still found
        // and gets its own message instead of the "no longer exists" one.
        var channel = await _channelRepository.Query()
            .FirstOrDefaultAsync(c => c.Id == conversation.ChatChannelId);

        if (channel == null)
        {
            return (null, new Lada.Framework.DTO.BaseResult
            {
                Result = Lada.Framework.DTO.Result.Failed,
                Message = "Kênh của hội thoại này không còn tồn tại.",
            });
        }

        if (!channel.IsActive)
        {
            return (null, new Lada.Framework.DTO.BaseResult
            {
                Result = Lada.Framework.DTO.Result.Failed,
                Message = $"Kênh \"{channel.Name}\" đang tắt nên không gửi tin ra được.",
            });
        }

        // Hội thoại ẩn danh giữ lại mã hội thoại của nền tảng ở một cột riêng. Không có mã này thì
        // không có chỗ để nhắm tin, nên nhân viên được nói rõ thay vì chỉ nhận một lỗi từ nền tảng.
        if (conversation.IsAnonymous && string.IsNullOrEmpty(conversation.ExternalConversationId))
        {
            return (null, new Lada.Framework.DTO.BaseResult
            {
                Result = Lada.Framework.DTO.Result.Failed,
                Message = "Hội thoại ẩn danh này thiếu mã hội thoại của nền tảng nên không gửi tin ra được. Chờ khách nhắn thêm một tin để nhận lại mã.",
            });
        }

        // On success the failure part is null. Callers should check Failure before they use
        // Channel.
        return (channel, null);
    }

    private void LogIgnoredWebhook(Lada.Framework.Data.Enums.SocialPlatform platform, WebhookParseResult parsed, string rawBody = null)
    {
        // Only unsupported events are logged as warnings with their body. Other ignore kinds stay
        // at debug level, so routine skips do not flood the log.
        if (parsed.IgnoreKind == WebhookIgnoreKind.Unsupported)
        {
            // Sự kiện FENLELIX chưa hỗ trợ bị hệ thống bỏ qua trong im lặng nên rất khó phát hiện.
            // Ghi toàn bộ thân request gốc để có thể xem sự kiện đó trông như thế nào rồi mới
            // viết bộ xử lý (ADR-12.6). Cắt bên dưới một ngưỡng để một sự kiện có ảnh base64 lớn
            // không làm phình nhật ký.
            var payload = string.IsNullOrEmpty(rawBody)
                ? "(không có thân request)"
                : rawBody.Length > MaxLoggedPayloadLength
                    ? rawBody[..MaxLoggedPayloadLength] + "…(đã cắt)"
                    : rawBody;

            _logger.LogWarning("Webhook {Platform} mang sự kiện FENLELIX chưa hỗ trợ: {EventName} — {Reason}. Thân request: {Payload}",
                platform,
                string.IsNullOrEmpty(parsed.EventName) ? "(không đọc được tên sự kiện)" : parsed.EventName,
                parsed.IgnoreReason,
                payload);
            return;
        }

        _logger.LogDebug("Bỏ qua webhook {Platform}: {Reason}", platform, parsed.IgnoreReason);
    }

    private void LogUnknownChannel(Lada.Framework.Data.Enums.SocialPlatform platform, string externalChannelId)
        => _logger.LogWarning("Webhook {Platform} trỏ tới kênh {ExternalChannelId} không tồn tại hoặc đang tắt — bỏ qua",
            platform, externalChannelId);

    /// <summary>
    /// Exceptions are swallowed on purpose. This cleanup runs after an insert has already failed,
    /// and a second error here must not hide the first one.
    /// </summary>
    private async Task ForgetFailedInsertAsync(ChatConversation conversation)
    {
        try
        {
            await _conversationRepository.RemoveAsync(conversation);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không gỡ được hội thoại chèn hụt ra khỏi ngữ cảnh dữ liệu");
        }
    }

    private async Task<ChatChannel> FindActiveChannelAsync(Lada.Framework.Data.Enums.SocialPlatform platform, string externalChannelId)
    {
        // A null or empty external id never matches, so it returns null without querying.
        if (string.IsNullOrEmpty(externalChannelId))
        {
            return null;
        }

        // Lọc theo IsActive: kênh đã dừng là tắt bỏ, không phải dọn dẹp dữ liệu (ADR-1.3).
        // Lấy bản sẵn sàng mới nhất: nếu có nhiều dòng cùng mã kênh (vì cột chưa có ràng buộc duy nhất)
        // thì ưu tiên dòng vừa được kiểm tra lúc đăng ký, không phải dòng tình cờ được tạo trước.
        return await _channelRepository.Query()
            .Where(c => c.Platform == platform && c.ExternalChannelId == externalChannelId && c.IsActive)
            .OrderByDescending(c => c.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Unlike the channel lookup, this takes the lowest id, so the oldest of any duplicate
    /// conversations is the one that keeps receiving messages.
    /// </summary>
    private async Task<ChatConversation> FindConversationAsync(int channelId, string externalUserId)
    {
        return await _conversationRepository.Query()
            .Include(c => c.ChatChannel)
            .Include(c => c.Customer)
            .Where(c => c.ChatChannelId == channelId && c.ExternalUserId == externalUserId)
            // Giống lý do ở FindActiveChannelAsync: cột chưa có ràng buộc duy nhất nên nhiều dòng
            // cùng cặp định danh có thể tồn tại đồng thời, và First() trơ trả về dòng tình cờ đến trước.
            .OrderBy(c => c.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Ghi nhận tin nhân viên vừa gửi khi nền tảng phát lại sự kiện của chính tin đó.
    /// Nền tảng giao mỗi tin làm hai sự kiện, và sự kiện thứ hai (outbound_message) mới
    /// mang mã tin thật trên OA — rồi dấu vết PlatformEchoAt chặn trùng theo nội dung. Hai
    /// sự kiện có hai mã khác nhau nên dấu vết là chỗ chặn được cả hai (ADR-3.1).
    /// </summary>
    private async Task<bool> TryMatchOwnOutboundMessageAsync(
        ChatConversation conversation,
        Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers.NormalizedMessage message,
        string externalMessageId,
        DateTimeOffset sentAt)
    {
        // Null content is compared as an empty string. The same substitution has to apply when
        // outbound messages are stored, or echoes of empty messages will never match.
        var content = message.Content ?? string.Empty;
        // The window is measured back from the event's send time, not from now. For example, an
        // event sent at 10:05 only matches outbound messages sent at 10:03 or later.
        var since = sentAt - OutboundEchoWindow;

        // When several outbound messages have identical content inside the window, the newest one
        // is claimed first. Each later echo then claims the next one, because claimed rows get
        // PlatformEchoAt set and drop out of this filter.
        var mine = await _messageRepository.Query()
            .Where(m => m.ConversationId == conversation.Id
                        && m.Direction == ChatMessageDirection.Outbound
                        // Chưa khớp lần nào và chưa xác nhận bằng báo có trùng
                        && m.PlatformEchoAt == null
                        // Tin đã bị nền tảng trả lỗi thì không phải tin của nền tảng gửi tới,
                        // dù nội dung giống hệt (ADR-30.5)
                        && m.DeliveryStatus != ChatDeliveryStatus.Failed
                        && m.ContentType == message.ContentType
                        && m.Content == content
                        && m.SentAt >= since)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync();

        // Tin của khách trùng nội dung tin vừa gửi là chuyện hợp lệ: lúc đó không tìm thấy
        // tin Outbound nào, và hàm này trả false để hội thoại ghi nhận tin chiều ngược lại.
        if (mine == null)
        {
            return false;
        }

        // Xác nhận bằng báo có: nền tảng đã chấp nhận chình ình chuyển tin đi. Chặn mọi cặp sự
        // kiện trùng sau này so khớp được nữa, kể cả trùng do khách nhắn lại đúng câu đó (ADR-3.1).
        mine.PlatformEchoAt = DateTimeOffset.Now;

        // Gắn luôn mã tin thật của nền tảng khi tin còn chưa có mã (gửi qua kênh không cho mã từ
        // đầu, hoặc sự kiện gửi phản hồi về bị lỡ) — sau đó mới trả lời tin nhắn đó được.
        if (!string.IsNullOrEmpty(externalMessageId))
        {
            mine.ExternalMessageId = externalMessageId;
        }

        // The echo timestamp, the external id and the audit fields are all written in the single
        // UpdateAsync below.
        mine.UpdatedTime = DateTimeOffset.Now;
        mine.UpdatedByUserName = WebhookAuthorName;
        await _messageRepository.UpdateAsync(mine);

        _logger.LogDebug("Sự kiện OA gửi tin của hội thoại {ConversationId} trùng với tin {MessageId} do chính hệ thống gửi — không tạo bản sao",
            conversation.Id, mine.Id);
        return true;
    }

    /// <summary>
    /// Cho biết tin nhắn đã được lưu vào hội thoại chưa. Nền tảng chat đôi khi giao lại cùng
    /// một sự kiện khi chưa nhận được phản hồi, nên việc gọi lại không được tạo ra tin trùng.
    /// </summary>
    private async Task<bool> IsMessageAlreadySavedAsync(int conversationId, string externalMessageId)
    {
        return await _messageRepository.Query()
            .AnyAsync(m => m.ConversationId == conversationId && m.ExternalMessageId == externalMessageId);
    }

    /// <summary>
    /// Giữ tên và ảnh đại diện đi cùng tin nhắn cập nhật theo, để hội thoại mới nhất luôn hiển thị
    /// đúng tên khách kể cả khi trước đó chưa lấy được hồ sơ.
    /// </summary>
    private async Task RefreshConversationProfileAsync(
        ChatConversation conversation,
        Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers.NormalizedMessage message)
    {
        // The changed flag makes sure the conversation is only written when at least one field
        // actually differs.
        var changed = false;

        // The value is truncated before the comparison, so an over-long name equals its stored,
        // already truncated form and does not trigger an update on every message.
        var name = Truncate(message.ExternalUserName, 255);
        // Null or empty incoming values never overwrite a stored name. A message without a name
        // keeps the current one.
        if (!string.IsNullOrEmpty(name) && name != conversation.ExternalUserName)
        {
            conversation.ExternalUserName = name;
            changed = true;
        }

        var avatarUrl = Truncate(message.AvatarUrl, 500);
        if (!string.IsNullOrEmpty(avatarUrl) && avatarUrl != conversation.AvatarUrl)
        {
            conversation.AvatarUrl = avatarUrl;
            changed = true;
        }

        // Chỉ đổi khi chính hội thoại đó vẫn còn là ẩn danh. Một hội thoại sẵn sàng không bao giờ
        // bị ghi đè bằng mã tạm từ sự kiện muộn, dù sự kiện đó có mang theo mã hội thoại riêng.
        if (message.IsAnonymous && conversation.IsAnonymous)
        {
            // The 64-character limit is applied before the comparison, for the same reason as the
            // name and avatar limits above.
            var conversationId = Truncate(message.ExternalConversationId, 64);
            if (!string.IsNullOrEmpty(conversationId) && conversationId != conversation.ExternalConversationId)
            {
                conversation.ExternalConversationId = conversationId;
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        conversation.UpdatedTime = DateTimeOffset.Now;
        conversation.UpdatedByUserName = WebhookAuthorName;
        await _conversationRepository.UpdateAsync(conversation);
    }

    /// <summary>
    /// Lấy họ tên và ảnh đại diện của khách từ nền tảng (trả theo GET user_profile) rồi ghi vào
    /// hội thoại. Đây là thông tin khách đã mang theo mỗi lần nhắn — không phải điều Loa tự suy —
    /// nên việc thiếu nó chỉ làm khách khó nhận ra người, không sai dữ liệu.
    /// Mọi lỗi đều bị nuốt lại: không có tên thì hội thoại vẫn vào hàng chờ được.
    /// </summary>
    private async Task FillProfileFromPlatformAsync(ChatChannel channel, ChatConversation conversation)
    {
        // This early return also means the name assignment further down always writes into an
        // empty name. That is why the name is not compared with the old value the way the avatar
        // is.
        if (!string.IsNullOrWhiteSpace(conversation.ExternalUserName))
        {
            // Đã có tên (do điều chỉnh lúc nhận tin mang theo luôn) thì không gọi thêm.
            return;
        }

        // This check comes before the messenger is resolved, so anonymous conversations never
        // cause a profile call.
        if (conversation.IsAnonymous)
        {
            // Nền tảng không hồi tin đến hội thoại ẩn danh, nên không còn ai để hỏi hồ sơ.
            return;
        }

        var messenger = _messengerResolver.Resolve(conversation.Platform);
        // A platform with no registered messenger is skipped quietly, with nothing logged.
        if (messenger == null)
        {
            return;
        }

        PlatformUserProfile profile;
        try
        {
            profile = await messenger.TryGetUserProfileAsync(channel, conversation.ExternalUserId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Không lấy được hồ sơ khách cho hội thoại {ConversationId}", conversation.Id);
            return;
        }

        // A null profile leaves both name and avatar null, so nothing is written in that case.
        var name = Truncate(profile?.DisplayName, 255);
        var avatarUrl = Truncate(profile?.AvatarUrl, 500);

        var changed = false;
        // Chỉ ghi khi có giá trị: không xoá mất tên đang có nếu lần sau lấy hụt.
        if (!string.IsNullOrWhiteSpace(name))
        {
            conversation.ExternalUserName = name;
            changed = true;
        }
        if (!string.IsNullOrWhiteSpace(avatarUrl) && avatarUrl != conversation.AvatarUrl)
        {
            conversation.AvatarUrl = avatarUrl;
            changed = true;
        }
        if (!changed)
        {
            return;
        }

        conversation.UpdatedTime = DateTimeOffset.Now;
        conversation.UpdatedByUserName = WebhookAuthorName;
        await _conversationRepository.UpdateAsync(conversation);
    }

    /// <summary>
    /// This maps delivery statuses onto an increasing order, Sent &lt; Delivered &lt; Seen. Failed
    /// and every other status map to 0.
    /// </summary>
    private static int DeliveryRank(ChatDeliveryStatus status)
    {
        switch (status)
        {
            case ChatDeliveryStatus.Sent: return 1;
            case ChatDeliveryStatus.Delivered: return 2;
            case ChatDeliveryStatus.Seen: return 3;
            default: return 0;
        }
    }

    /// <summary>
    /// Null and empty strings are returned unchanged. Longer strings are cut to maxLength UTF-16
    /// characters. For example, a 600-character avatar URL keeps its first 500.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return value.Length <= maxLength ? value : value[..maxLength];
    }
}
