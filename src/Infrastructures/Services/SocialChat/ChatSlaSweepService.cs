using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Thực thi <see cref="IChatSlaSweepService"/>.
///
/// Thứ tự xử lý mỗi lượt: dọn trạng thái hết hạn → nạp ứng viên → ghép giờ làm của người giữ → chấm →
/// nhắc hoặc thu hồi. Phần ghép giờ làm nằm ở đây vì nó cần tra CSDL của nhân viên, còn
/// <see cref="ChatSlaRules"/> phải thuần bộ nhớ.
/// </summary>
public class ChatSlaSweepService : IChatSlaSweepService
{
    /// <summary>
    /// Trần số hội thoại chấm trong một lượt.
    /// </summary>
    public const int SweepLimit = 500;

    /// <summary>
    /// Chỉ nạp hội thoại đang chờ từ khoảng này đến nay.
    /// </summary>
    public const int LookbackDays = 30;

    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatConversationWriter _conversationWriter;
    private readonly IChatAssignmentJournal _assignmentJournal;
    private readonly IChatDistributionEngine _engine;
    private readonly IChatSlaSettings _slaSettings;
    private readonly IChatDistributionSettings _distributionSettings;
    private readonly IChatStaffWorkingHoursProvider _staffWorkingHours;
    private readonly IChatAgentPresenceService _presenceService;
    private readonly IChatRealtimeNotifier _realtimeNotifier;
    private readonly INotificationService _notificationService;
    private readonly ILogger<ChatSlaSweepService> _logger;

    public ChatSlaSweepService(
        IRepository<ChatConversation> conversationRepository,
        IRepository<ChatChannel> channelRepository,
        IChatChannelStaffService channelStaffService,
        IChatConversationWriter conversationWriter,
        IChatAssignmentJournal assignmentJournal,
        IChatDistributionEngine engine,
        IChatSlaSettings slaSettings,
        IChatDistributionSettings distributionSettings,
        IChatStaffWorkingHoursProvider staffWorkingHours,
        IChatAgentPresenceService presenceService,
        IChatRealtimeNotifier realtimeNotifier,
        INotificationService notificationService,
        ILogger<ChatSlaSweepService> logger)
    {
        _conversationRepository = conversationRepository;
        _channelRepository = channelRepository;
        _channelStaffService = channelStaffService;
        _conversationWriter = conversationWriter;
        _assignmentJournal = assignmentJournal;
        _engine = engine;
        _slaSettings = slaSettings;
        _distributionSettings = distributionSettings;
        _staffWorkingHours = staffWorkingHours;
        _presenceService = presenceService;
        _realtimeNotifier = realtimeNotifier;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<ChatSlaSweepResult> SweepAsync(DateTimeOffset now)
    {
        // Dọn trạng thái hết hạn chạy ở mọi trường hợp, TRƯỚC cổng SLA.
        var presenceExpiry = await SweepPresenceExpiryAsync(now);

        // Cổng đóng là KHÔNG chấm — không nạp, không tra giờ làm, không thu hồi gì cả.
        if (!await _slaSettings.IsEnabledAsync())
            return new ChatSlaSweepResult { Enabled = false, PresenceExpiry = presenceExpiry };

        // Only channels with automatic assignment are swept. When there are none, the sweep
        // returns before reading the SLA or distribution settings.
        var autoChannelIds = await _channelRepository.Query()
            .Where(c => c.AssignmentMode == ChatAssignmentMode.Auto)
            .Select(c => c.Id)
            .ToListAsync();

        if (autoChannelIds.Count == 0)
            return new ChatSlaSweepResult { Enabled = true, PresenceExpiry = presenceExpiry };

        // The settings are read once per sweep, so every conversation in a sweep is judged against
        // the same thresholds.
        var remindMinutes = await _slaSettings.GetRemindMinutesAsync();
        var reclaimMinutes = await _slaSettings.GetReclaimMinutesAsync();
        var dryRun = await _distributionSettings.IsDryRunAsync();

        // Chỉ nạp hội thoại đang chờ trong khoảng gần.
        var lookbackFrom = now.AddDays(-LookbackDays);
        // This is a query that has not run yet. It is executed separately for holder ids, the
        // off-shift count, the total and the candidate list, so rows can change between those
        // reads within one sweep.
        var inScope = _conversationRepository.Query()
            .Where(c => c.AssignedStaffId != null          // chưa giao ai thì đợt phân phối sẽ lo chuyện đó
                && c.Status != ChatConversationStatus.Closed
                && c.WaitingSinceAt != null                // khách đang chờ trả lời
                && c.WaitingSinceAt >= lookbackFrom
                && autoChannelIds.Contains(c.ChatChannelId));   // chỉ chấm kênh giao tự động

        // Giờ làm của mọi người đang giữ trong diện chấm; hội thoại của người ngoài giờ làm tạm bỏ qua.
        var holderIds = await inScope
            .Select(c => c.AssignedStaffId!.Value)
            .Distinct()
            .ToListAsync();

        // Holders with no schedule are absent from this dictionary and are never placed in
        // offShiftHolderIds, so their conversations stay in scope and are scored as always open.
        IReadOnlyDictionary<int, ChatStaffWorkingHours> holderHours = await _staffWorkingHours.GetManyAsync(holderIds);

        var offShiftHolderIds = holderHours
            .Where(h => !ChatSlaRules.IsHolderOnShift(h.Value.Hours, now))
            .Select(h => h.Key)
            .ToList();

        var skippedOffShift = 0;
        var onShiftScope = inScope;
        if (offShiftHolderIds.Count > 0)
        {
            // The off-shift count is taken before the filter below removes those conversations, so
            // the log and the result report how many were held back rather than silently dropping
            // them.
            skippedOffShift = await inScope.CountAsync(c => offShiftHolderIds.Contains(c.AssignedStaffId!.Value));
            onShiftScope = inScope.Where(c => !offShiftHolderIds.Contains(c.AssignedStaffId!.Value));
        }

        var total = await onShiftScope.CountAsync();

        // Oldest waits come first, so when more than SweepLimit conversations qualify, the
        // longest-waiting customers are scored in this sweep and the rest wait for a later one.
        var candidates = await onShiftScope
            .OrderBy(c => c.WaitingSinceAt)
            .Take(SweepLimit)
            .ToListAsync();

        if (total > candidates.Count)
        {
            _logger.LogInformation(
                "Quét hạn phản hồi: {Tong} hội thoại của người đang trong ca trong diện chấm, lượt này chấm {Cham} — phần còn lại sang lượt sau ({OffShift} hội thoại khác tạm bỏ qua vì người giữ ngoài giờ làm)",
                total, candidates.Count, skippedOffShift);
        }

        // Tra thêm giờ làm cho những người giữ CHƯA có trong giờ đã nạp ở trên.
        var holderIdsMissingHours = candidates
            .Where(c => c.AssignedStaffId is > 0 && !holderHours.ContainsKey(c.AssignedStaffId.Value))
            .Select(c => c.AssignedStaffId!.Value)
            .Distinct()
            .ToList();

        // Only holders missing from the first lookup are fetched here. Merging with ToDictionary
        // would throw on a duplicate key, which the ContainsKey filter above prevents.
        if (holderIdsMissingHours.Count > 0)
        {
            var extraHours = await _staffWorkingHours.GetManyAsync(holderIdsMissingHours);
            holderHours = holderHours
                .Concat(extraHours)
                .ToDictionary(h => h.Key, h => h.Value);
        }

        var reminded = 0;
        var reclaimed = 0;
        var redistributed = 0;

        foreach (var conversation in candidates)
        {
            // Each conversation has its own try block so that one failure is logged and the loop
            // moves on. A conversation that throws adds nothing to the counters.
            try
            {
                // The mode is always Auto because the candidates were limited to channels in
                // automatic assignment mode.
                var input = BuildInput(conversation, ChatAssignmentMode.Auto);
                var decision = ChatSlaRules.Decide(
                    input,
                    now,
                    HoursOfHolder(conversation, holderHours),
                    remindMinutes,
                    reclaimMinutes);

                // This adds to the count of conversations left out by the query-level off-shift
                // filter.
                if (decision.HolderOffShift)
                    skippedOffShift++;

                switch (decision.Action)
                {
                    case ChatSlaAction.Remind:
                        if (await RemindHolderAsync(conversation, decision, now))
                            reminded++;
                        break;

                    case ChatSlaAction.Reclaim:
                        // In dry-run mode reminders still go out, but no conversation is ever
                        // released from its holder.
                        if (dryRun)
                        {
                            // Đèn SLA (Chat.Sla.Enabled) độc lập với chế độ thử của máy phân phối
                            // (DryRun); khi máy phân phối còn ở chế độ thử thì không thu hồi.
                            _logger.LogWarning(
                                "Quét hạn phản hồi: hội thoại {ConversationId} quá hạn thu hồi nhưng máy phân phối đang ở chế độ thử — KHÔNG thu hồi. Bật Chat.Sla.Enabled phải là bước SAU khi tắt Chat.Distribution.DryRun.",
                                conversation.Id);
                            break;
                        }

                        var outcome = await ReclaimAsync(conversation, decision, now);
                        if (outcome.Reclaimed)
                            reclaimed++;
                        if (outcome.Redistributed)
                            redistributed++;
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Quét hạn phản hồi: lỗi khi xử lý hội thoại {ConversationId}", conversation.Id);
            }
        }

        return new ChatSlaSweepResult
        {
            Enabled = true,
            ExaminedCount = candidates.Count,
            SkippedOffShiftCount = skippedOffShift,
            RemindedCount = reminded,
            ReclaimedCount = reclaimed,
            RedistributedCount = redistributed,
            PresenceExpiry = presenceExpiry
        };
    }

    /// <summary>
    /// Giờ làm của người đang giữ hội thoại. Trả <see cref="ChatWorkingHours.AlwaysOpen"/> khi
    /// không có người giữ hoặc người đó chưa đặt lịch.
    /// </summary>
    private static ChatWorkingHours HoursOfHolder(
        ChatConversation conversation,
        IReadOnlyDictionary<int, ChatStaffWorkingHours> holderHours)
    {
        // A missing holder or a holder without a schedule falls back to always open, meaning all
        // elapsed time counts as working time.
        if (conversation.AssignedStaffId is { } holderId
            && holderHours.TryGetValue(holderId, out var holder))
        {
            return holder.Hours;
        }

        return ChatWorkingHours.AlwaysOpen;
    }

    private static ChatSlaInput BuildInput(ChatConversation conversation, ChatAssignmentMode mode)
    {
        return new ChatSlaInput
        {
            ConversationId = conversation.Id,
            AssignedStaffId = conversation.AssignedStaffId,
            AssignedAt = conversation.AssignedAt,
            WaitingSinceAt = conversation.WaitingSinceAt,
            SlaRemindedAt = conversation.SlaRemindedAt,
            Status = conversation.Status,
            Mode = mode
        };
    }

    /// <summary>
    /// Dọn trạng thái hết hạn, nhưng KHÔNG để lỗi ở đây làm sập lượt quét — lỗi được ghi log
    /// và trả kết quả rỗng.
    /// </summary>
    private async Task<ChatPresenceExpirySweepResult> SweepPresenceExpiryAsync(DateTimeOffset now)
    {
        // A presence failure must not stop SLA scoring. It is logged and an empty result is
        // reported instead.
        try
        {
            return await _presenceService.SweepExpiredStatusesAsync(now);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Quét hạn phản hồi: lỗi khi dọn trạng thái hết hạn");
            return new ChatPresenceExpirySweepResult();
        }
    }

    /// <summary>
    /// Báo người đang giữ rằng khách chờ quá hạn. Chỉ đánh dấu đã nhắc sau khi thông báo đã
    /// gửi xong — nếu gửi lỗi thì chưa đánh dấu, lượt sau vẫn nhắc lại được.
    /// </summary>
    private async Task<bool> RemindHolderAsync(
        ChatConversation conversation,
        ChatSlaDecision decision,
        DateTimeOffset now)
    {
        // The query already excludes a null holder, but a non-positive id is also rejected here so
        // no notification goes to an invalid recipient.
        if (conversation.AssignedStaffId is not { } holderId || holderId <= 0)
            return false;

        await _notificationService.SendToUsersAsync(
            systemName: "CHAT_SLA_OVERDUE",
            userIds: new List<int> { holderId },
            data: new Dictionary<string, string>
            {
                ["Type"] = "CHAT_SLA_OVERDUE",
                ["CustomerName"] = conversation.ExternalUserName ?? string.Empty,
                ["WaitMinutes"] = ((int)decision.WaitingWorkingMinutes).ToString(),
                ["ConversationId"] = conversation.Id.ToString()
            });

        // The reminder is marked only after the send returns. If the send throws, the catch in the
        // sweep loop skips this step and a later sweep reminds again.
        await _conversationWriter.MarkSlaRemindedAsync(conversation.Id, now);
        // This keeps the loaded entity in step with the stored value for any later use of this
        // object in the same sweep.
        conversation.SlaRemindedAt = now;

        return true;
    }

    /// <summary>
    /// Thu hồi hội thoại quá hạn khỏi người đang giữ, rồi phân phối lại ngay.
    /// </summary>
    private async Task<ReclaimOutcome> ReclaimAsync(
        ChatConversation conversation,
        ChatSlaDecision decision,
        DateTimeOffset now)
    {
        // The non-null assertion relies on the sweep query, which only loads conversations that
        // have an AssignedStaffId.
        var previousHolder = conversation.AssignedStaffId!.Value;

        var change = new ChatAssignmentChange
        {
            ConversationId = conversation.Id,
            NewStaffId = null,
            AssignReason = ChatAssignReason.ManualTransfer,
            ReleaseReason = ChatReleaseReason.Overdue,
            IsAuto = true,
            ActorUserId = null,
            ActorUserName = string.Empty,
            Note = decision.Reason
        };

        // The release succeeds only if the journal still sees previousHolder as the holder.
        // Checking and releasing in one call prevents taking a conversation away from someone who
        // picked it up after it was loaded.
        var stillYours = await _assignmentJournal.TryReleaseOverdueAsync(
            conversation, change, previousHolder, now);

        if (!stillYours)
        {
            // Ai đó vừa đổi tay hội thoại, hoặc hội thoại vừa được trả lời, giữa lúc nạp và lúc thu hồi.
            _logger.LogDebug(
                "Quét hạn phản hồi: hội thoại {ConversationId} đã đổi tay hoặc vừa được trả lời giữa lúc nạp và lúc thu hồi — bỏ qua",
                conversation.Id);
            // The default outcome has both flags false, so a conversation that changed hands
            // counts as neither reclaimed nor redistributed.
            return default;
        }

        // The former holder's view is refreshed before redistribution, so the conversation leaves
        // their list even if nobody else takes it.
        await _realtimeNotifier.ScopeChangedAsync(previousHolder);

        // Phân phối lại.
        var outcome = await _engine.TryDistributeAsync(conversation, now, ChatDecisionSource.BatchTimeout);

        // When distribution assigns no one, the conversation stays unassigned, so an update is
        // pushed to show it is no longer held.
        if (!outcome.Assigned)
        {
            // Không ai nhận: báo hội thoại đã cập nhật.
            await _realtimeNotifier.ConversationUpdatedAsync(conversation);
        }

        // After a successful distribution the engine has set conversation.AssignedStaffId to the
        // new holder; when nobody was assigned, null is sent instead.
        await NotifyReclaimAsync(conversation, previousHolder,
            outcome.Assigned ? conversation.AssignedStaffId : null, decision);

        return new ReclaimOutcome(Reclaimed: true, Redistributed: outcome.Assigned);
    }

    private async Task NotifyReclaimAsync(
        ChatConversation conversation,
        int previousHolder,
        int? newHolder,
        ChatSlaDecision decision)
    {
        // Báo trưởng nhóm của kênh và người vừa mất hội thoại.
        var recipients = await _channelStaffService.GetChannelLeaderIdsAsync(conversation.ChatChannelId);
        // This prevents a duplicate notification when the former holder is also a leader of the
        // channel.
        if (!recipients.Contains(previousHolder))
            recipients.Add(previousHolder);

        if (recipients.Count == 0)
            return;

        await _notificationService.SendToUsersAsync(
            systemName: "CHAT_SLA_RECLAIMED",
            userIds: recipients,
            data: new Dictionary<string, string>
            {
                ["Type"] = "CHAT_SLA_RECLAIMED",
                ["CustomerName"] = conversation.ExternalUserName ?? string.Empty,
                ["WaitMinutes"] = ((int)decision.WaitingWorkingMinutes).ToString(),
                ["ConversationId"] = conversation.Id.ToString(),
                ["PreviousStaffId"] = previousHolder.ToString(),
                ["NewStaffId"] = newHolder?.ToString() ?? string.Empty
            });
    }

    /// <summary>
    /// The default value of this struct means nothing happened.
    /// </summary>
    private readonly record struct ReclaimOutcome(bool Reclaimed, bool Redistributed);
}
