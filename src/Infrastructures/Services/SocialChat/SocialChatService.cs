/*
 * Turns platform webhook payloads into stored chat state. A platform-specific parser normalises
 * the raw body, and ProcessWebhookAsync resolves each event's channel and hands it to a handler.
 * Handlers run in a fixed order: per-message delivery updates, then watermark updates, then new
 * messages, then reactions. Incoming messages find or create one conversation per external user on
 * a channel, are deduplicated by external message id, and update the conversation's preview,
 * status, waiting time and unread count before auto-distribution and realtime signals. Delivery
 * status only moves up the ladder defined by DeliveryRank, and the inserts and updates made here
 * are stamped with the webhook author name.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public partial class SocialChatService : ISocialChatService
{
    /// <summary>
    /// Written into CreatedByUserName and UpdatedByUserName on every record this file inserts or
    /// updates, so those rows are attributed to the webhook rather than to a staff user.
    /// </summary>
    private const string WebhookAuthorName = "webhook";
    private const int DefaultMessageLimit = 50;
    /// <summary>
    /// ApplyReactionAsync rejects any emoji longer than this, so a 33-character value is logged and
    /// refused rather than stored; the log text ties the limit to the column size.
    /// </summary>
    private const int MaxReactionEmojiLength = 32;
    private const int MaxMessageLimit = 200;
    private const int MaxLoggedPayloadLength = 2000;

    #region fields

    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<ChatMessage> _messageRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IPlatformMessengerResolver _messengerResolver;
    /// <summary>
    /// Receives MessageReceived, ConversationUpdated and DeliveryUpdated signals from the handlers
    /// below, each sent only after the matching repository write has completed.
    /// </summary>
    private readonly IChatRealtimeNotifier _realtimeNotifier;
    private readonly IChatStaffDirectory _staffDirectory;
    private readonly IChatQuoteResolver _quoteResolver;
    private readonly IChatVisibilityResolver _visibilityResolver;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatAssignmentJournal _assignmentJournal;
    /// <summary>
    /// Called only from PhanPhoiNeuCanAsync, and only for conversations with no assigned staff
    /// after an inbound message.
    /// </summary>
    private readonly IChatDistributionEngine _distributionEngine;
    private readonly IChatCustomerAlignmentService _alignmentService;
    private readonly IChatWaitingContextProvider _waitingContextProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<SocialChatService> _logger;

    #endregion

    #region constructor

    public SocialChatService(
        IRepository<ChatChannel> channelRepository,
        IRepository<ChatConversation> conversationRepository,
        IRepository<ChatMessage> messageRepository,
        IRepository<Customer> customerRepository,
        IPlatformMessengerResolver messengerResolver,
        IChatRealtimeNotifier realtimeNotifier,
        IChatStaffDirectory staffDirectory,
        IChatQuoteResolver quoteResolver,
        IChatVisibilityResolver visibilityResolver,
        IChatChannelStaffService channelStaffService,
        IChatAssignmentJournal assignmentJournal,
        IChatDistributionEngine distributionEngine,
        IChatCustomerAlignmentService alignmentService,
        IChatWaitingContextProvider waitingContextProvider,
        Microsoft.Extensions.Logging.ILogger<SocialChatService> logger)
    {
        this._channelRepository = channelRepository;
        this._conversationRepository = conversationRepository;
        this._messageRepository = messageRepository;
        this._customerRepository = customerRepository;
        this._messengerResolver = messengerResolver;
        this._realtimeNotifier = realtimeNotifier;
        this._staffDirectory = staffDirectory;
        this._quoteResolver = quoteResolver;
        this._visibilityResolver = visibilityResolver;
        this._channelStaffService = channelStaffService;
        this._assignmentJournal = assignmentJournal;
        this._distributionEngine = distributionEngine;
        this._alignmentService = alignmentService;
        this._waitingContextProvider = waitingContextProvider;
        this._logger = logger;
    }

    #endregion

    #region webhook xử lý sự kiện từ nền tảng

    /// <summary>
    /// Luồng xử lý webhook thống nhất của mọi nền tảng. Mỗi bộ phân tích chỉ phụ trách
    /// giải nén payload theo giao thức riêng rồi trả về sự kiện đã chuẩn hoá, toàn bộ
    /// nghiệp vụ phía sau (ghi nhận tin, trạng thái giao nhận, cảm xúc) dùng chung cho
    /// mọi nền tảng.
    /// </summary>
    public async Task<BaseResult> ProcessWebhookAsync(
        IWebhookParser parser,
        WebhookRequestContext context)
    {
        // The parser is the only platform-specific step. Its result carries notices, an ignore
        // flag with a reason, and four event lists that the loops below consume.
        WebhookParseResult parsed = parser.Parse(context.RawBody);

        // Notices about unsupported event kinds are only logged and do not stop the rest of the
        // payload from being processed.
        foreach (string notice in parsed.UnsupportedNotices)
        {
            this._logger.LogWarning(
                "Webhook {Platform} có sự kiện LADA chưa hỗ trợ lẫn trong payload: {Notice}",
                parser.Platform, notice);
        }

        // An ignored payload returns before any channel lookup, with the parser's reason (or a
        // fallback text) in Message.
        if (parsed.IsIgnored)
        {
            this.LogIgnoredWebhook(parser.Platform, parsed, context.RawBody);
            return new BaseResult { Message = parsed.IgnoreReason ?? "Bỏ qua" };
        }

        // Delivery and watermark updates run before new messages are inserted. A status update for
        // a message that arrives in the same payload therefore cannot find it yet. Reactions run
        // last, so they can target a message inserted earlier in this call.
        foreach (WebhookParsers.DeliveryStatusUpdate update in parsed.DeliveryUpdates)
        {
            // The channel is looked up again for every event, with no caching. When the lookup
            // returns null, the event is logged and skipped while the rest of the batch continues.
            ChatChannel? channel = await this.FindActiveChannelAsync(
                parser.Platform, update.ExternalChannelId);

            if (channel == null)
            {
                this.LogUnknownChannel(parser.Platform, update.ExternalChannelId);
                continue;
            }

            // The handler's BaseResult is discarded, so a failed update does not change the
            // overall result. An exception, however, stops the remaining events.
            await this.UpdateDeliveryStatusAsync(channel, update.ExternalMessageId, update.Status);
        }

        foreach (WebhookParsers.DeliveryWatermarkUpdate update in parsed.WatermarkUpdates)
        {
            ChatChannel? channel = await this.FindActiveChannelAsync(
                parser.Platform, update.ExternalChannelId);

            if (channel == null)
            {
                this.LogUnknownChannel(parser.Platform, update.ExternalChannelId);
                continue;
            }

            await this.UpdateDeliveryStatusByWatermarkAsync(
                channel, update.ExternalUserId, update.Watermark, update.Status);
        }

        foreach (WebhookParsers.NormalizedMessage message in parsed.Messages)
        {
            ChatChannel? channel = await this.FindActiveChannelAsync(
                parser.Platform, message.ExternalChannelId);

            if (channel == null)
            {
                this.LogUnknownChannel(parser.Platform, message.ExternalChannelId);
                continue;
            }

            await this.ReceiveExternalMessageAsync(channel, message);
        }

        foreach (WebhookParsers.MessageReactionUpdate update in parsed.ReactionUpdates)
        {
            ChatChannel? channel = await this.FindActiveChannelAsync(
                parser.Platform, update.ExternalChannelId);

            if (channel == null)
            {
                this.LogUnknownChannel(parser.Platform, update.ExternalChannelId);
                continue;
            }

            await this.ApplyReactionAsync(channel, update);
        }

        // Returned even when some events were skipped or their handlers reported failure.
        return new BaseResult();
    }

    #endregion

    #region tin nhắn vào

    /// <summary>
    /// Tìm hoặc tạo hội thoại theo khách trên kênh, đồng thời bổ sung hồ sơ khách từ nền tảng.
    /// </summary>
    public async Task<ChatConversation> GetOrCreateConversationAsync(
        ChatChannel channel, WebhookParsers.NormalizedMessage message)
    {
        // The same 64-character truncation is applied when the row is created, so the lookup key
        // and the stored ExternalUserId always agree.
        string externalUserId = Truncate(message.ExternalUserId, 64);

        ChatConversation? conversation =
            await this.FindConversationAsync(channel.Id, externalUserId);

        // For a known conversation, the profile is refreshed first from the incoming message and
        // then from the platform.
        if (conversation != null)
        {
            await this.RefreshConversationProfileAsync(conversation, message);
            await this.FillProfileFromPlatformAsync(channel, conversation);
            return conversation;
        }

        // A new conversation starts as New with zero unread; the caller increments the unread
        // count for inbound messages.
        conversation = new ChatConversation
        {
            Platform = channel.Platform,
            ChatChannelId = channel.Id,
            ExternalUserId = externalUserId,
            ExternalConversationId = Truncate(message.ExternalConversationId, 64),
            IsAnonymous = message.IsAnonymous,
            ExternalUserName = Truncate(message.ExternalUserName ?? string.Empty, 255),
            AvatarUrl = Truncate(message.AvatarUrl, 500),
            Status = ChatConversationStatus.New,
            UnreadCount = 0,
            CreatedTime = DateTimeOffset.Now,
            UpdatedTime = DateTimeOffset.Now,
            CreatedByUserName = WebhookAuthorName,
            UpdatedByUserName = WebhookAuthorName
        };

        // The insert can collide with a concurrent insert for the same sender. The catch handles
        // that case by re-reading the row.
        try
        {
            await this._conversationRepository.InsertAsync(conversation);
        }
        catch (Exception exception)
        {
            // Hai sự kiện của cùng một người gửi đến gần như cùng lúc: luồng còn lại đã
            // tạo hội thoại trước. Gỡ bản ghi lỗi khỏi bộ theo dõi rồi dùng lại bản ghi đã có.
            await this.ForgetFailedInsertAsync(conversation);

            // The row is re-queried after the failed entity is detached. If still nothing is
            // found, the failure was something other than a race and is rethrown unchanged.
            ChatConversation? existing =
                await this.FindConversationAsync(channel.Id, externalUserId);

            if (existing == null)
            {
                throw;
            }

            this._logger.LogDebug(
                exception,
                "Hội thoại đã được luồng khác tạo trước, dùng lại bản ghi {ConversationId}",
                existing.Id);

            // The reused row gets the platform profile fill but not the message-based refresh used
            // in the normal path.
            await this.FillProfileFromPlatformAsync(channel, existing);
            return existing;
        }

        // The profile is filled after the insert, so the conversation already has its database Id
        // when the helper runs.
        await this.FillProfileFromPlatformAsync(channel, conversation);

        return conversation;
    }

    /// <summary>
    /// Ghi nhận một tin từ nền tảng vào hội thoại: lưu tin, cập nhật nội dung xem trước,
    /// trạng thái và bộ đếm chưa đọc của hội thoại, phân phối tự động khi cần và phát
    /// tín hiệu thời gian thực.
    /// </summary>
    public async Task<BaseResult> ReceiveExternalMessageAsync(
        ChatChannel channel, WebhookParsers.NormalizedMessage message)
    {
        // Without a sender id there is no conversation key, so the message is rejected before any
        // lookup or write.
        if (string.IsNullOrEmpty(message.ExternalUserId))
        {
            return new BaseResult { Result = Result.Fail, Message = "Tin nhắn không có định danh người gửi" };
        }

        ChatConversation conversation = await this.GetOrCreateConversationAsync(channel, message);
        // An empty id disables the duplicate check below, so messages without an external id are
        // always inserted.
        string externalMessageId = Truncate(message.ExternalMessageId, 128);
        bool isOutbound = message.Direction == ChatMessageDirection.Outbound;

        // A platform that redelivers a webhook produces the same external id. The second copy is
        // skipped with a non-failing result, and the conversation counters are left untouched.
        if (!string.IsNullOrEmpty(externalMessageId)
            && await this.IsMessageAlreadySavedAsync(conversation.Id, externalMessageId))
        {
            this._logger.LogDebug(
                "Tin nhắn {ExternalMessageId} của hội thoại {ConversationId} đã lưu trước đó — bỏ qua bản gửi lại",
                externalMessageId, conversation.Id);
            return new BaseResult { Message = "Tin nhắn đã được lưu trước đó" };
        }

        // A missing timestamp (the default value) falls back to the current time, which then
        // drives SentAt, LastMessageAt and WaitingSinceAt.
        DateTimeOffset sentAt = message.Timestamp == default ? DateTimeOffset.Now : message.Timestamp;

        // Tin do chính hệ thống gửi đi quay lại qua webhook thì khớp với bản ghi đã có.
        if (isOutbound
            && await this.TryMatchOwnOutboundMessageAsync(
                conversation, message, externalMessageId, sentAt))
        {
            // In this case nothing is inserted, and the conversation preview, status and
            // notifications are left as they are.
            return new BaseResult { Message = "Tin do chính hệ thống gửi đi — đã có trong khung chat" };
        }

        // Outbound rows take the channel name as sender and record PlatformEchoAt. Inbound rows
        // use the platform user name, falling back to the name stored on the conversation. Every
        // new row starts at Sent.
        ChatMessage chatMessage = new()
        {
            ConversationId = conversation.Id,
            Direction = message.Direction,
            ContentType = message.ContentType,
            Content = message.Content ?? string.Empty,
            AttachmentUrl = Truncate(message.AttachmentUrl, 1000),
            ExternalMessageId = string.IsNullOrEmpty(externalMessageId) ? null : externalMessageId,
            PlatformEchoAt = isOutbound ? sentAt : null,
            ReplyToExternalMessageId = Truncate(message.ReplyToExternalMessageId, 128),
            SenderName = isOutbound
                ? Truncate(channel.Name, 255) ?? string.Empty
                : Truncate(message.ExternalUserName ?? conversation.ExternalUserName, 255),
            ExternalSenderAdminId = isOutbound ? Truncate(message.ExternalAdminId, 64) : null,
            SentAt = sentAt,
            DeliveryStatus = ChatDeliveryStatus.Sent,
            CreatedTime = DateTimeOffset.Now,
            UpdatedTime = DateTimeOffset.Now,
            CreatedByUserName = WebhookAuthorName,
            UpdatedByUserName = WebhookAuthorName
        };

        await this._messageRepository.InsertAsync(chatMessage);

        // The preview is built from both content and content type, capped at 500 characters, and
        // never left null.
        conversation.LastMessage = Truncate(
            ChatDtoMapper.BuildPreview(chatMessage.Content, chatMessage.ContentType), 500) ?? string.Empty;
        conversation.LastMessageAt = sentAt;

        // An outbound message moves New or Resolved conversations to Responded and leaves other
        // statuses as they are. It also clears the waiting clock in every case.
        if (isOutbound)
        {
            if (conversation.Status == ChatConversationStatus.New
                || conversation.Status == ChatConversationStatus.Resolved)
            {
                conversation.Status = ChatConversationStatus.Responded;
            }

            conversation.WaitingSinceAt = null;
        }
        else
        {
            // The ?? keeps the earliest unanswered inbound time. If a customer writes at 10:00 and
            // again at 10:05 with no reply, WaitingSinceAt stays at 10:00 while UnreadCount goes
            // from 0 to 2.
            conversation.LastInboundAt = sentAt;
            conversation.WaitingSinceAt = conversation.WaitingSinceAt ?? sentAt;
            conversation.UnreadCount += 1;

            // A new inbound message reopens a resolved conversation as New; other statuses are
            // kept.
            if (conversation.Status == ChatConversationStatus.Resolved)
            {
                conversation.Status = ChatConversationStatus.New;
            }
        }

        conversation.UpdatedTime = DateTimeOffset.Now;
        conversation.UpdatedByUserName = WebhookAuthorName;

        // The conversation is saved before distribution, so the engine sees the updated status and
        // waiting time.
        await this._conversationRepository.UpdateAsync(conversation);

        // Chỉ tin đến mới kích hoạt phân phối tự động.
        if (!isOutbound)
        {
            await this.PhanPhoiNeuCanAsync(conversation);
        }

        // Both signals go out after the message and conversation writes. This happens even when
        // distribution failed, because that failure is swallowed.
        await this._realtimeNotifier.MessageReceivedAsync(conversation, chatMessage);
        await this._realtimeNotifier.ConversationUpdatedAsync(conversation);

        return new BaseResult();
    }

    /// <summary>
    /// Phân phối hội thoại chưa có người phụ trách. Lỗi phân phối được ghi log và nuốt
    /// để không làm hỏng việc ghi nhận tin.
    /// </summary>
    private async Task PhanPhoiNeuCanAsync(ChatConversation conversation)
    {
        // An already assigned conversation is never redistributed by an incoming message.
        if (conversation.AssignedStaffId != null)
        {
            return;
        }

        try
        {
            // Any exception is logged and swallowed, which leaves the conversation unassigned
            // while the stored message stays saved.
            await this._distributionEngine.TryDistributeAsync(
                conversation, DateTimeOffset.Now, ChatDecisionSource.AutoDistribution);
        }
        catch (Exception exception)
        {
            this._logger.LogError(
                exception,
                "Máy phân phối lỗi trên hội thoại {ConversationId} — tin của khách đã lưu, hội thoại nằm hàng chờ chờ lượt quét kế tiếp",
                conversation.Id);
        }
    }

    #endregion

    #region trạng thái giao nhận

    /// <summary>
    /// Cập nhật trạng thái giao nhận của tin gửi đi theo tín hiệu từ nền tảng. Chỉ nâng
    /// trạng thái lên bậc cao hơn, tránh tín hiệu đến trễ hạ ngược trạng thái đã đọc.
    /// </summary>
    public async Task<BaseResult> UpdateDeliveryStatusAsync(
        ChatChannel channel, string? externalMessageId, ChatDeliveryStatus status)
    {
        // The external id is the only key for the lookup, so a signal without one is refused.
        if (string.IsNullOrEmpty(externalMessageId))
        {
            return new BaseResult { Result = Result.Fail, Message = "Thiếu định danh tin nhắn" };
        }

        // This query is not executed here. It is composed into the message query as a subquery, so
        // the lookup stays within this channel, and the same external id on another channel is
        // never touched.
        IQueryable<int> conversationIds = this._conversationRepository
            .Query()
            .Where(c => c.ChatChannelId == channel.Id)
            .Select(c => c.Id);

        // Only outbound rows qualify. If several share the id, the one with the highest Id is
        // updated.
        ChatMessage? message = await this._messageRepository
            .Query()
            .Where(m => m.ExternalMessageId == externalMessageId
                && m.Direction == ChatMessageDirection.Outbound
                && conversationIds.Contains(m.ConversationId))
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync();

        if (message == null)
        {
            this._logger.LogDebug(
                "Không tìm thấy tin gửi đi nào mang định danh {ExternalMessageId}", externalMessageId);

            return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy tin nhắn" };
        }

        // Equal or lower ranks are ignored, so both a repeated status and a late lower-ranked
        // signal leave the row unchanged and return a non-failing result.
        if (DeliveryRank(status) <= DeliveryRank(message.DeliveryStatus))
        {
            return new BaseResult { Message = "Trạng thái hiện tại đã mới hơn" };
        }

        message.DeliveryStatus = status;
        message.UpdatedTime = DateTimeOffset.Now;
        message.UpdatedByUserName = WebhookAuthorName;

        await this._messageRepository.UpdateAsync(message);
        // Subscribers are notified only after the new status has been saved.
        await this._realtimeNotifier.DeliveryUpdatedAsync(message);

        return new BaseResult();
    }

    #endregion

    #region phản ứng trên tin

    /// <summary>
    /// Ghi nhận biểu tượng cảm xúc được gắn (hoặc gỡ) trên một tin của hội thoại.
    /// Không tìm thấy hội thoại hay tin gốc thì chỉ ghi log và trả kết quả lỗi.
    /// </summary>
    public async Task<BaseResult> ApplyReactionAsync(
        ChatChannel channel, WebhookParsers.MessageReactionUpdate update)
    {
        // Both ids are required: the user id locates the conversation and the message id locates
        // the row within it.
        if (string.IsNullOrEmpty(update.ExternalMessageId) || string.IsNullOrEmpty(update.ExternalUserId))
        {
            return new BaseResult { Result = Result.Fail, Message = "Thiếu định danh tin nhắn hoặc người dùng" };
        }

        // A null emoji passes this check, which covers removal events that carry no emoji.
        if (update.Emoji != null && update.Emoji.Length > MaxReactionEmojiLength)
        {
            this._logger.LogWarning(
                "Bỏ qua cảm xúc dài {Length} ký tự trên tin {ExternalMessageId} — vượt giới hạn {Max} của cột",
                update.Emoji.Length, update.ExternalMessageId, MaxReactionEmojiLength);

            return new BaseResult { Result = Result.Fail, Message = "Biểu tượng cảm xúc quá dài" };
        }

        // The conversation is found by channel and the untruncated external user id.
        ChatConversation? conversation = await this._conversationRepository
            .Query()
            .Include(c => c.ChatChannel)
            .Include(c => c.Customer)
            .FirstOrDefaultAsync(c =>
                c.ChatChannelId == channel.Id && c.ExternalUserId == update.ExternalUserId);

        if (conversation == null)
        {
            this._logger.LogDebug(
                "Không tìm thấy hội thoại của kênh {ChannelId} với người dùng {ExternalUserId} để gắn cảm xúc",
                channel.Id, update.ExternalUserId);

            return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy hội thoại" };
        }

        // The search is limited to this conversation. If several rows share the external id, the
        // one with the highest Id is used.
        ChatMessage? message = await this._messageRepository
            .Query()
            .Where(m => m.ConversationId == conversation.Id
                && m.ExternalMessageId == update.ExternalMessageId)
            .OrderByDescending(m => m.Id)
            .FirstOrDefaultAsync();

        if (message == null)
        {
            this._logger.LogDebug(
                "Không tìm thấy tin nào mang định danh {ExternalMessageId} trong hội thoại {ConversationId} để gắn cảm xúc",
                update.ExternalMessageId, conversation.Id);

            return new BaseResult { Result = Result.Fail, Message = "Không tìm thấy tin nhắn" };
        }

        // Reactions by the channel owner go to the staff columns; all others go to the customer
        // column.
        if (update.ByChannelOwner)
        {
            string? previous = message.StaffReactionEmoji;
            // Removal clears the emoji; otherwise the incoming emoji replaces whatever was there.
            message.StaffReactionEmoji = update.IsRemoved ? null : update.Emoji;

            // Cảm xúc bị gỡ hoặc đổi thì không còn biết nhân viên nào đã thả.
            if (update.IsRemoved || previous != update.Emoji)
            {
                // If the same emoji is applied again, the recorded staff id is kept. For example,
                // a heart replaced by a heart keeps the staff id, while a heart replaced by a
                // laugh clears it.
                message.StaffReactionByStaffId = null;
            }
        }
        else
        {
            // The customer side keeps only the latest emoji and no record of who reacted.
            message.CustomerReactionEmoji = update.IsRemoved ? null : update.Emoji;
        }

        message.UpdatedTime = DateTimeOffset.Now;
        message.UpdatedByUserName = WebhookAuthorName;

        await this._messageRepository.UpdateAsync(message);
        // Reaction changes are broadcast through the same delivery-update signal used for status
        // changes.
        await this._realtimeNotifier.DeliveryUpdatedAsync(message);

        return new BaseResult();
    }

    #endregion

    #region mốc giao nhận

    /// <summary>
    /// Cập nhật trạng thái giao nhận hàng loạt theo mốc thời gian (Zalo) thay vì mỗi tin
    /// một sự kiện. Hội thoại mà mốc trỏ tới chưa tồn tại thì bỏ qua.
    /// </summary>
    public async Task<BaseResult> UpdateDeliveryStatusByWatermarkAsync(
        ChatChannel channel, string externalUserId, DateTimeOffset watermark, ChatDeliveryStatus status)
    {
        // The user id is the only way to locate the conversation, so an empty one is refused.
        if (string.IsNullOrEmpty(externalUserId))
        {
            return new BaseResult { Result = Result.Fail, Message = "Thiếu định danh người dùng" };
        }

        // The same 64-character truncation used when conversations are created keeps this lookup
        // consistent with stored ids.
        ChatConversation? conversation = await this.FindConversationAsync(
            channel.Id, Truncate(externalUserId, 64));

        if (conversation == null)
        {
            this._logger.LogDebug(
                "Mốc giao nhận trỏ tới hội thoại chưa tồn tại (kênh {ChannelId}, người dùng {ExternalUserId}) — bỏ qua",
                channel.Id, externalUserId);

            // A missing conversation is not treated as a failure here, unlike a missing message in
            // UpdateDeliveryStatusAsync.
            return new BaseResult { Message = "Không có hội thoại nào khớp" };
        }

        // The target rank is computed once and reused for every candidate in the loop below.
        int targetRank = DeliveryRank(status);

        // Tin đã thu hồi giữ nguyên trạng thái.
        List<ChatMessage> outboundSent = await this._messageRepository
            .Query()
            .Where(m => m.ConversationId == conversation.Id
                && m.Direction == ChatMessageDirection.Outbound
                && m.SentAt <= watermark
                && m.DeliveryStatus != ChatDeliveryStatus.Recalled
                && m.DeliveryStatus < status)
            .ToListAsync();

        int updated = 0;

        foreach (ChatMessage message in outboundSent)
        {
            // The database filter compares enum values, while this check uses DeliveryRank. A row
            // changes only when both orders agree that the target is higher.
            if (targetRank > DeliveryRank(message.DeliveryStatus))
            {
                message.DeliveryStatus = status;
                message.UpdatedTime = DateTimeOffset.Now;
                message.UpdatedByUserName = WebhookAuthorName;

                // Each message is saved and broadcast on its own, so a large watermark produces
                // one update and one signal per row.
                await this._messageRepository.UpdateAsync(message);
                await this._realtimeNotifier.DeliveryUpdatedAsync(message);

                updated++;
            }
        }

        this._logger.LogDebug(
            "Mốc giao nhận {Watermark} của hội thoại {ConversationId} nâng {Updated} tin lên {Status}",
            watermark, conversation.Id, updated, status);

        // The result is the same whether zero or many rows were raised; the count appears only in
        // the debug log.
        return new BaseResult();
    }

    #endregion
}
