using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Phát lại luật phân phối trên mọi hội thoại có khách nhắn vào trong kỳ: mỗi hội thoại được chấm
/// lại bằng máy phân phối tại lúc khách nhắn đầu tiên trong kỳ, quyết định được ghi nhật ký với
/// nguồn "Phát lại" (không gán thật), rồi tổng hợp xem mỗi kênh rải cho nhân viên lệch bao nhiêu
/// so với trọng số.
/// </summary>
public class ChatDistributionReplayService : IChatDistributionReplayService
{
    /// <summary>Kỳ phát lại tối đa, để một lần bấm không chấm lại hàng chục nghìn hội thoại.</summary>
    private const int MaxDays = 31;

    /// <summary>Dưới số hội thoại này thì độ lệch của kênh chưa đủ tin cậy.</summary>
    private const int MinReliableSample = 30;

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };

    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<ChatMessage> _messageRepository;
    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IRepository<ChatAssignmentDecision> _decisionRepository;
    private readonly IChatDistributionEngine _engine;
    private readonly IChatChannelStaffService _channelStaffService;
    private readonly IChatStaffDirectory _staffDirectory;
    private readonly IChatPresenceSettings _presenceSettings;

    public ChatDistributionReplayService(
        IRepository<ChatConversation> conversationRepository,
        IRepository<ChatMessage> messageRepository,
        IRepository<ChatChannel> channelRepository,
        IRepository<ChatAssignmentDecision> decisionRepository,
        IChatDistributionEngine engine,
        IChatChannelStaffService channelStaffService,
        IChatStaffDirectory staffDirectory,
        IChatPresenceSettings presenceSettings)
    {
        _conversationRepository = conversationRepository;
        _messageRepository = messageRepository;
        _channelRepository = channelRepository;
        _decisionRepository = decisionRepository;
        _engine = engine;
        _channelStaffService = channelStaffService;
        _staffDirectory = staffDirectory;
        _presenceSettings = presenceSettings;
    }

    public async Task<ChatDistributionReplayResult> ReplayAsync(DateTimeOffset from, DateTimeOffset to, int chatChannelId = 0)
    {
        if (from == default || to == default)
            throw new ArgumentException("Chưa chọn đủ ngày bắt đầu và ngày kết thúc.");
        if (to <= from)
            throw new ArgumentException("Ngày kết thúc phải sau ngày bắt đầu.");
        if (to - from > TimeSpan.FromDays(MaxDays))
            throw new ArgumentException($"Chỉ phát lại tối đa {MaxDays} ngày một lần.");

        var inbound = _messageRepository.Query()
            .Where(m => m.Direction == ChatMessageDirection.Incoming && m.SentAt >= from && m.SentAt < to);
        if (chatChannelId > 0)
            inbound = inbound.Where(m => m.Conversation.ChatChannelId == chatChannelId);

        var inboundCount = await inbound.CountAsync();
        // Each conversation is replayed once, at the first moment the customer wrote in the period.
        var firstInbound = await inbound
            .GroupBy(m => m.ConversationId)
            .Select(g => new { ConversationId = g.Key, At = g.Min(m => m.SentAt) })
            .ToListAsync();
        var conversationIds = firstInbound.Select(x => x.ConversationId).ToList();
        var conversations = await _conversationRepository.Query()
            .Where(c => conversationIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id);

        var offset = (await _presenceSettings.GetWorkingHoursAsync()).Offset;
        // What the replay itself has handed out: per staff and local day, and the last pick.
        var replayedToday = new Dictionary<(int StaffId, DateTimeOffset Day), int>();
        var replayedLast = new Dictionary<int, DateTimeOffset>();

        var decisions = new List<(ChatConversation Conversation, ChatDistributionResult Result)>();
        foreach (var item in firstInbound.OrderBy(x => x.At).ThenBy(x => x.ConversationId))
        {
            if (!conversations.TryGetValue(item.ConversationId, out var conversation))
                continue;

            var result = await _engine.EvaluateAsync(conversation, Array.Empty<int>(), item.At);
            var day = ChatDistributionEngine.DauNgay(item.At, offset);
            // The engine counts load from real assignments, and a replay makes none, so every pick
            // of the period would see the same load and go to the same person. A least-loaded pick
            // is decided again by the same rule on the load the replay has handed out that day;
            // the engine's exclusions (hours, presence, cap, cooldown, visibility) stand.
            if (result.RuleCode == ChatDistributionRules.RuleLeastLoaded)
            {
                var again = ChatDistributionRules.Decide(new ChatDistributionInput
                {
                    Candidates = result.Candidates.Select(c => new ChatDistributionCandidate
                    {
                        StaffId = c.StaffId,
                        Weight = c.Weight,
                        OpenCount = c.OpenCount,
                        TodayCount = replayedToday.GetValueOrDefault((c.StaffId, day)),
                        LastAssignedAt = replayedLast.TryGetValue(c.StaffId, out var last) ? last : null,
                        Exclusion = c.ExcludedReason
                    }).ToList(),
                    IsAnonymous = conversation.IsAnonymous,
                    HasCustomer = conversation.CustomerId.HasValue
                });
                result = again with { Note = result.Note };
            }
            if (result.ChosenStaffId is int chosen)
            {
                replayedToday[(chosen, day)] = replayedToday.GetValueOrDefault((chosen, day)) + 1;
                replayedLast[chosen] = item.At;
            }
            decisions.Add((conversation, result));
            var now = DateTimeOffset.Now;
            await _decisionRepository.InsertAsync(new ChatAssignmentDecision
            {
                ConversationId = conversation.Id,
                ChatChannelId = conversation.ChatChannelId,
                ChosenStaffId = result.ChosenStaffId,
                Source = ChatDecisionSource.Replay,
                RuleCode = result.RuleCode,
                CandidatesJson = JsonSerializer.Serialize(result.Candidates, JsonOptions),
                IsDryRun = true,
                Note = result.Note is { Length: > 500 } note ? note[..500] : result.Note,
                DecidedAt = item.At,
                CreatedTime = now,
                UpdatedTime = now,
                CreatedByUserName = "Phát lại phân phối",
                UpdatedByUserName = "Phát lại phân phối"
            });
        }

        var channelIds = decisions.Select(d => d.Conversation.ChatChannelId).Distinct().ToList();
        var channelNames = await _channelRepository.Query()
            .Where(c => channelIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name);

        var channels = new List<ChatDistributionChannelShare>();
        foreach (var group in decisions.GroupBy(d => d.Conversation.ChatChannelId).OrderBy(g => g.Key))
        {
            var candidates = await _channelStaffService.GetDistributionCandidatesAsync(group.Key);
            var weights = candidates.GroupBy(c => c.StaffId).ToDictionary(g => g.Key, g => g.First().Weight);
            var assigned = group.Where(d => d.Result.ChosenStaffId is int id && weights.ContainsKey(id)).ToList();
            var names = await _staffDirectory.GetNamesAsync(weights.Keys.Select(id => (int?)id));
            var totalWeight = weights.Values.Where(w => w > 0).Sum();

            var staff = weights.Select(w =>
            {
                var count = assigned.Count(d => d.Result.ChosenStaffId == w.Key);
                var share = assigned.Count == 0 ? 0m : Math.Round(count * 100m / assigned.Count, 2);
                var expected = totalWeight <= 0 || w.Value <= 0 ? 0m : Math.Round(w.Value * 100m / totalWeight, 2);
                return new ChatDistributionShareItem
                {
                    ChatChannelId = group.Key,
                    ChannelName = channelNames.GetValueOrDefault(group.Key) ?? string.Empty,
                    StaffId = w.Key,
                    StaffName = names.GetValueOrDefault(w.Key) ?? string.Empty,
                    Weight = w.Value,
                    AssignedCount = count,
                    SharePercent = share,
                    ExpectedPercent = expected,
                    DeviationPoints = share - expected
                };
            }).OrderByDescending(s => s.AssignedCount).ThenBy(s => s.StaffId).ToList();

            channels.Add(new ChatDistributionChannelShare
            {
                ChatChannelId = group.Key,
                ChannelName = channelNames.GetValueOrDefault(group.Key) ?? string.Empty,
                DecisionCount = group.Count(),
                AssignedCount = assigned.Count,
                StickyCount = group.Count(d => d.Result.RuleCode == ChatDistributionRules.RuleStickyCustomer),
                NoCandidateCount = group.Count(d => d.Result.ChosenStaffId == null),
                StaffCount = staff.Count,
                MaxPairDeviationPercent = staff.Count < 2 ? 0m : staff.Max(s => s.SharePercent) - staff.Min(s => s.SharePercent),
                ReliabilityNote = assigned.Count < MinReliableSample
                    ? $"Chỉ có {assigned.Count} hội thoại được rải trong kỳ — chưa đủ {MinReliableSample} để kết luận độ lệch."
                    : $"{assigned.Count} hội thoại được rải trong kỳ — đủ mẫu để đánh giá độ lệch.",
                Staff = staff
            });
        }

        return new ChatDistributionReplayResult
        {
            From = from,
            To = to,
            InboundMessageCount = inboundCount,
            ConversationCount = decisions.Count,
            DecisionCount = decisions.Count,
            ClearedCount = decisions.Count(d => d.Result.ChosenStaffId == null),
            Channels = channels
        };
    }
}
