/*
 * Pulls a conversation's recent messages back from its social platform and inserts the ones
 * missing locally. It runs either as a background batch over recently created conversations or on
 * demand for one conversation the user can see. Both paths go through SyncOneAsync, which fetches
 * through the platform messenger and reconciles against stored rows in InsertMissingAsync. It then
 * moves the conversation's last-message fields forward, stamps HistorySyncedAt and pushes each
 * inserted message to the realtime notifier. Matching tries the external id first, then caption
 * pairing, then a sender, type and time signature inside a two-minute window.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.Messengers;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat.WebhookParsers;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public class ChatHistorySyncService : IChatHistorySyncService
    {
        /// <summary>
        /// Written as the actor name on rows touched by the background batch; a manual sync writes
        /// the caller's user name instead.
        /// </summary>
        public const string AuthorName = "chat-history-sync";

        /// <summary>
        /// Together with SettleDelay this bounds the batch by creation time; at 12:00 it covers
        /// conversations created from 06:00 through 11:59, and anything older is never picked up
        /// automatically.
        /// </summary>
        public static readonly TimeSpan AutoSyncWindow = TimeSpan.FromHours(6);
        public static readonly TimeSpan SettleDelay = TimeSpan.FromMinutes(1);

        /// <summary>
        /// At most this many conversations per SyncPendingAsync call, oldest first; the rest wait
        /// for later calls while still inside the window.
        /// </summary>
        private const int BatchSize = 20;

        /// <summary>
        /// Largest gap between a stored SentAt and a fetched timestamp for the two to count as one
        /// message; it also sets how far before the oldest fetched message stored rows are loaded.
        /// </summary>
        private static readonly TimeSpan MatchWindow = TimeSpan.FromMinutes(2);

        private readonly IRepository<ChatConversation> _conversationRepository;
        private readonly IRepository<ChatMessage> _messageRepository;
        private readonly IPlatformMessengerResolver _messengerResolver;
        private readonly IChatVisibilityResolver _visibilityResolver;
        private readonly IChatRealtimeNotifier _realtimeNotifier;
        private readonly ILogger<ChatHistorySyncService> _logger;

        public ChatHistorySyncService(
            IRepository<ChatConversation> conversationRepository,
            IRepository<ChatMessage> messageRepository,
            IPlatformMessengerResolver messengerResolver,
            IChatVisibilityResolver visibilityResolver,
            IChatRealtimeNotifier realtimeNotifier,
            ILogger<ChatHistorySyncService> logger)
        {
            _conversationRepository = conversationRepository;
            _messageRepository = messageRepository;
            _messengerResolver = messengerResolver;
            _visibilityResolver = visibilityResolver;
            _realtimeNotifier = realtimeNotifier;
            _logger = logger;
        }

        /// <summary>
        /// Counts every attempted conversation in Processed and adds up Inserted. Transient
        /// failures count as WillRetry because HistorySyncedAt stays null, so the next run selects
        /// them again while they are still in the window; other failures count as Failed.
        /// </summary>
        public async Task<ChatHistorySyncRunResult> SyncPendingAsync(CancellationToken cancellationToken = default)
        {
            var result = new ChatHistorySyncRunResult();
            // Platforms whose messenger resolves to null or lacks history support are dropped;
            // with none left, the run returns an all-zero result without querying.
            var platforms = Enum.GetValues<SocialPlatform>()
                .Where(p => _messengerResolver.Resolve(p)?.SupportsHistorySync == true)
                .ToList();
            if (platforms.Count == 0)
            {
                return result;
            }

            var now = DateTimeOffset.Now;
            var createdFrom = now - AutoSyncWindow;
            var createdUntil = now - SettleDelay;

            // HistorySyncedAt being null is the only thing that keeps an already handled
            // conversation out of later batches. Include is needed because SyncOneAsync hands
            // ChatChannel to the messenger.
            var pending = await _conversationRepository.Query()
                .Include(c => c.ChatChannel)
                .Where(c => c.HistorySyncedAt == null
                            && platforms.Contains(c.Platform)
                            && !c.IsAnonymous
                            && c.CreatedTime >= createdFrom
                            && c.CreatedTime <= createdUntil
                            && c.ChatChannel.IsActive)
                .OrderBy(c => c.CreatedTime)
                .Take(BatchSize)
                .ToListAsync(cancellationToken);

            foreach (var conversation in pending)
            {
                var platform = _messengerResolver.Resolve(conversation.Platform);
                var outcome = await SyncOneAsync(conversation, platform, AuthorName, null, cancellationToken);

                result.Processed++;
                result.Inserted += outcome.Inserted;
                if (outcome.Error is null)
                {
                    continue;
                }

                if (outcome.IsTransient)
                {
                    result.WillRetry++;
                }
                else
                {
                    result.Failed++;
                }
                _logger.LogWarning("Không kéo được lịch sử hội thoại {ConversationId}: {Error}", conversation.Id, outcome.Error);
            }

            return result;
        }

        /// <summary>
        /// The lookup applies the user's visibility filter, so a conversation the user cannot see
        /// is reported as not found. Unlike the batch, this ignores HistorySyncedAt and the time
        /// window, so it can re-run on a conversation already synced. Every outcome is returned as
        /// a BaseResult, and a sync error becomes a warning carrying the error text.
        /// </summary>
        public async Task<BaseResult> SyncConversationAsync(int conversationId, int currentUserId, string userName, CancellationToken cancellationToken = default)
        {
            var visibility = await _visibilityResolver.ResolveAsync(currentUserId);
            var conversation = await _conversationRepository.Query()
                .Include(c => c.ChatChannel)
                .Where(visibility.BuildConversationFilter())
                .FirstOrDefaultAsync(c => c.Id == conversationId, cancellationToken);

            if (conversation is null)
            {
                return new BaseResult { Result = Result.Warning, Message = "Không tìm thấy hội thoại." };
            }

            var platform = _messengerResolver.Resolve(conversation.Platform);
            // Repeats the batch query's eligibility rules in memory, returning a warning where the
            // batch would silently skip.
            if (platform?.SupportsHistorySync != true || conversation.IsAnonymous)
            {
                return new BaseResult { Result = Result.Warning, Message = "Nền tảng này chưa hỗ trợ đồng bộ lại tin nhắn." };
            }
            if (conversation.ChatChannel?.IsActive != true)
            {
                return new BaseResult { Result = Result.Warning, Message = "Kênh của hội thoại này đang tắt nên không hỏi được nền tảng." };
            }

            var outcome = await SyncOneAsync(conversation, platform, userName, currentUserId, cancellationToken);
            if (outcome.Error is not null)
            {
                return new BaseResult { Result = Result.Warning, Message = outcome.Error };
            }

            // Result is left at its default here; only the message depends on whether anything was
            // inserted.
            return new BaseResult
            {
                Message = outcome.Inserted == 0
                    ? "Khung chat đã đủ tin, không có tin nào còn thiếu."
                    : $"Đã kéo về {outcome.Inserted} tin còn thiếu."
            };
        }

        /// <summary>
        /// A transient fetch failure leaves the conversation unmarked so a later batch retries it,
        /// while a permanent failure marks it synced so it is not fetched again. On success the
        /// conversation fields are changed before MarkSyncedAsync, so its single UpdateAsync saves
        /// both, and notifications go out only after that save.
        /// </summary>
        private async Task<SyncOutcome> SyncOneAsync(
            ChatConversation conversation,
            IPlatformMessenger messenger,
            string actorName,
            int? actorId,
            CancellationToken cancellationToken)
        {
            var fetched = await messenger.FetchRecentMessagesAsync(
                conversation.ChatChannel,
                PlatformRecipient.From(conversation),
                cancellationToken);

            if (!fetched.Success)
            {
                if (!fetched.IsTransient)
                {
                    await MarkSyncedAsync(conversation, actorName, actorId);
                }
                // Falls back to a generic message when the platform reports failure without error
                // text.
                return new SyncOutcome(0, fetched.Error ?? "Nền tảng không trả lời.", fetched.IsTransient);
            }

            var inserted = await InsertMissingAsync(conversation, fetched.Messages, actorName, cancellationToken);
            if (inserted.Count > 0)
            {
                ApplyToConversation(conversation, inserted);
            }
            await MarkSyncedAsync(conversation, actorName, actorId);

            // Notifications go out one by one in timestamp order, because InsertMissingAsync
            // inserts its rows in that order.
            foreach (var message in inserted)
            {
                await _realtimeNotifier.MessageReceivedAsync(conversation, message);
            }
            if (inserted.Count > 0)
            {
                _logger.LogInformation("Đã kéo về {SoTin} tin còn thiếu cho hội thoại {ConversationId}", inserted.Count, conversation.Id);
            }

            return new SyncOutcome(inserted.Count, null, false);
        }

        /// <summary>
        /// Returns only the rows it inserted, ordered by timestamp; fetched messages already
        /// present are skipped.
        /// </summary>
        private async Task<List<ChatMessage>> InsertMissingAsync(
            ChatConversation conversation,
            IReadOnlyList<NormalizedMessage> fetched,
            string actorName,
            CancellationToken cancellationToken)
        {
            // Bỏ những sự kiện chỉ kiểm tra kết nối hoặc chỉ nối nhóm, không phải tin thật.
            var candidates = fetched
                .Where(m => m.ContentType != ChatContentType.System || !string.IsNullOrEmpty(m.Content))
                .OrderBy(m => m.Timestamp)
                .ToList();
            // An empty fetch, or one holding only blank system events, inserts nothing and skips
            // the database query.
            if (candidates.Count == 0)
            {
                return new List<ChatMessage>();
            }

            // Stored rows are loaded if sent no earlier than two minutes before the oldest fetched
            // message, or if their external id appears in the fetch; an oldest fetch at 10:05
            // loads rows from 10:03 onward.
            var earliest = candidates[0].Timestamp - MatchWindow;
            var ids = candidates.Select(m => m.ExternalMessageId).Where(id => !string.IsNullOrEmpty(id)).ToList();
            var existing = await _messageRepository.Query()
                .Where(m => m.ConversationId == conversation.Id && (m.SentAt >= earliest || (m.ExternalMessageId != null && ids.Contains(m.ExternalMessageId))))
                .ToListAsync(cancellationToken);

            // Khớp từng tin fetch được với tối đa một tin đã có. mid khớp trước để
            // một tin hai chiều phẳng không bị hiểu thành hai tin giống hệt.
            var consumed = new HashSet<int>();
            // Candidates without an id, or whose id has no unconsumed stored row, go on to the
            // looser passes below.
            var unmatchedByMid = new List<NormalizedMessage>();
            foreach (var candidate in candidates)
            {
                var byMid = string.IsNullOrEmpty(candidate.ExternalMessageId)
                    ? null
                    : existing.FirstOrDefault(e => !consumed.Contains(e.Id) && e.ExternalMessageId == candidate.ExternalMessageId);
                if (byMid is not null)
                {
                    consumed.Add(byMid.Id);
                    continue;
                }
                unmatchedByMid.Add(candidate);
            }

            // Kept apart from consumed, so a media row already matched by id can still absorb its
            // caption text once.
            var captionConsumed = new HashSet<int>();
            var missing = new List<NormalizedMessage>();
            foreach (var candidate in unmatchedByMid)
            {
                // Một ảnh có chú thích bên ta lưu thành một bản ghi media mang chú thích,
                // Graph lại trả thêm một tin chữ riêng. Không bỏ qua tin chữ đó thì
                // chèn lại sẽ tạo ra một tin chữ trùng nội dung.
                var caption = existing.FirstOrDefault(e => !captionConsumed.Contains(e.Id) && IsCaptionOf(e, candidate));
                if (caption is not null)
                {
                    captionConsumed.Add(caption.Id);
                    continue;
                }

                // Facebook không hứa mã tin nhắn thống nhất giữa webhook và Graph, nên
                // từ đây trở đi chỉ còn đoán: cùng người gửi, cùng loại, gần 2 phút.
                var bySignature = existing.FirstOrDefault(e => !consumed.Contains(e.Id) && IsSameMessage(e, candidate));
                if (bySignature is not null)
                {
                    consumed.Add(bySignature.Id);
                    continue;
                }
                missing.Add(candidate);
            }

            // Outgoing messages are credited to the channel name and incoming ones to the
            // conversation's external user name, both cut to 255 characters.
            var channelName = conversation.ChatChannel?.Name ?? string.Empty;
            var now = DateTimeOffset.Now;
            var inserted = new List<ChatMessage>();
            foreach (var candidate in missing)
            {
                // PlatformEchoAt is filled only for outgoing messages and stays null for incoming
                // ones.
                var outgoing = candidate.Direction == ChatMessageDirection.Outgoing;
                var message = new ChatMessage
                {
                    ConversationId = conversation.Id,
                    Direction = candidate.Direction,
                    ContentType = candidate.ContentType,
                    Content = candidate.Content ?? string.Empty,
                    AttachmentUrl = Truncate(candidate.AttachmentUrl, 1000),
                    ExternalMessageId = Truncate(candidate.ExternalMessageId, 128),
                    PlatformEchoAt = outgoing ? candidate.Timestamp : null,
                    SenderName = outgoing ? Truncate(channelName, 255) ?? string.Empty : Truncate(conversation.ExternalUserName, 255) ?? string.Empty,
                    SentAt = candidate.Timestamp,
                    // Những tin này đã do nền tảng chấp nhận từ trước, nếu vẽ thành "chờ gửi" thì sai.
                    DeliveryStatus = ChatDeliveryStatus.Success,
                    CreatedTime = now,
                    UpdatedTime = now,
                    CreatedByUserName = actorName,
                    UpdatedByUserName = actorName,
                };
                await _messageRepository.InsertAsync(message);
                inserted.Add(message);
            }
            return inserted;
        }

        /// <summary>
        /// Tin fetch được có phải cùng một tin với tin đã lưu hay không,
        /// xét theo người gửi, loại nội dung và thời điểm.
        /// </summary>
        private static bool IsSameMessage(ChatMessage existing, NormalizedMessage candidate)
        {
            // Equal types need identical trimmed text, so two blank images match. Different types
            // match only when both are media with no text, so a stored empty Image equals a
            // fetched empty File, while Text against Image never matches here.
            if (!IsComparable(existing, candidate))
            {
                return false;
            }
            var left = (existing.Content ?? string.Empty).Trim();
            var right = (candidate.Content ?? string.Empty).Trim();

            // Graph thường trả ảnh kèm chú thích là hai tin: một media rỗng rồi một chữ.
            if (existing.ContentType == candidate.ContentType)
            {
                return string.Equals(left, right, StringComparison.Ordinal);
            }
            return IsMedia(existing.ContentType) && IsMedia(candidate.ContentType) && left.Length == 0 && right.Length == 0;
        }

        /// <summary>
        /// Tin fetch được có phải chú thích của một attachment đã lưu hay không.
        /// </summary>
        private static bool IsCaptionOf(ChatMessage existing, NormalizedMessage candidate)
        {
            // Only a fetched Text can be a caption, and only of a stored media row whose trimmed
            // text is non-empty and equal; a media row without a caption never absorbs a text.
            if (candidate.ContentType != ChatContentType.Text || !IsMedia(existing.ContentType) || !IsComparable(existing, candidate))
            {
                return false;
            }
            var left = (existing.Content ?? string.Empty).Trim();
            return left.Length > 0 && string.Equals(left, (candidate.Content ?? string.Empty).Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Stored rows marked Failed never match, so a fetched copy of one is inserted as a new
        /// Success row. The gap is checked both ways, so stored 10:00:00 matches fetched 10:01:59
        /// but not 10:02:01.
        /// </summary>
        private static bool IsComparable(ChatMessage existing, NormalizedMessage candidate)
        {
            return existing.Direction == candidate.Direction
                   && existing.DeliveryStatus != ChatDeliveryStatus.Failed
                   && (existing.SentAt - candidate.Timestamp).Duration() <= MatchWindow;
        }

        /// <summary>
        /// Any type outside this list, such as Text or System, is not media and cannot pair across
        /// types or carry a caption.
        /// </summary>
        private static bool IsMedia(ChatContentType type)
        {
            return type is ChatContentType.Image or ChatContentType.Video or ChatContentType.Audio
                or ChatContentType.Sticker or ChatContentType.Template or ChatContentType.File;
        }

        /// <summary>
        /// Đẩy khung chat lên mức tin mới nhất khi lịch sử vừa kéo về còn mới hơn.
        /// </summary>
        private static void ApplyToConversation(ChatConversation conversation, List<ChatMessage> inserted)
        {
            // The caller runs this only when inserted is non-empty, so MaxBy cannot return null
            // here.
            var latest = inserted.MaxBy(m => m.SentAt)!;
            // The preview only moves forward; older history never overwrites a newer last message.
            if (conversation.LastMessageAt is null || latest.SentAt > conversation.LastMessageAt.Value)
            {
                conversation.LastMessage = Truncate(ChatDtoMapper.BuildPreview(latest.Content, latest.ContentType), 500) ?? string.Empty;
                conversation.LastMessageAt = latest.SentAt;
            }
            // LastInboundAt also only moves forward and considers incoming messages only, so
            // outgoing history leaves it untouched.
            var latestInbound = inserted.Where(m => m.Direction == ChatMessageDirection.Incoming).MaxBy(m => m.SentAt);
            if (latestInbound is not null && (conversation.LastInboundAt is null || latestInbound.SentAt > conversation.LastInboundAt.Value))
            {
                conversation.LastInboundAt = latestInbound.SentAt;
            }
        }

        /// <summary>
        /// Always stamps HistorySyncedAt and UpdatedTime with the current time, while UpdatedBy
        /// changes only when a user id is given, so a batch run leaves it as it was.
        /// </summary>
        private async Task MarkSyncedAsync(ChatConversation conversation, string actorName, int? actorId)
        {
            conversation.HistorySyncedAt = DateTimeOffset.Now;
            conversation.UpdatedTime = DateTimeOffset.Now;
            conversation.UpdatedByUserName = actorName;
            if (actorId.HasValue)
            {
                conversation.UpdatedBy = actorId.Value;
            }
            await _conversationRepository.UpdateAsync(conversation);
        }

        /// <summary>
        /// Null passes through unchanged; a 300-character name with a 255 limit keeps its first 255
        /// characters.
        /// </summary>
        private static string? Truncate(string? value, int maxLength)
        {
            return value is null || value.Length <= maxLength ? value : value[..maxLength];
        }

        /// <summary>
        /// A null Error means success; IsTransient matters only when Error is set and decides
        /// between retrying and marking synced.
        /// </summary>
        private readonly record struct SyncOutcome(int Inserted, string? Error, bool IsTransient);
    }
}
