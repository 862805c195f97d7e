/*
 * Returns one page of chat assignment decision records for a user. Results are limited to the
 * channels that user may see, narrowed by optional filters and always ordered newest first. Each
 * entity is mapped by ToItem, which parses the stored candidate JSON and adds display labels.
 * BoSungTenAsync then fills in staff, channel and customer names on the mapped page, using one
 * batched lookup for each kind of name. SearchAsync is the only public entry, and it runs mapping
 * before name filling.
 */
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public class ChatDecisionQueryService : IChatDecisionQueryService
    {
        private readonly IRepository<ChatAssignmentDecision> _decisionRepository;
        private readonly IRepository<ChatConversation> _conversationRepository;
        private readonly IRepository<ChatChannel> _channelRepository;
        private readonly IChatVisibilityResolver _visibilityResolver;
        private readonly IChatStaffDirectory _staffDirectory;

        /// <summary>
        /// Camel-case naming with case-insensitive matching lets candidate snapshots deserialize
        /// whether the stored keys are camelCase or PascalCase. The instance is static and shared
        /// by every call to ToItem.
        /// </summary>
        private static readonly JsonSerializerOptions JsonCauHinh = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        public ChatDecisionQueryService(
            IRepository<ChatAssignmentDecision> decisionRepository,
            IRepository<ChatConversation> conversationRepository,
            IRepository<ChatChannel> channelRepository,
            IChatVisibilityResolver visibilityResolver,
            IChatStaffDirectory staffDirectory)
        {
            _decisionRepository = decisionRepository;
            _conversationRepository = conversationRepository;
            _channelRepository = channelRepository;
            _visibilityResolver = visibilityResolver;
            _staffDirectory = staffDirectory;
        }

        public async Task<SmartTableResult<ChatAssignmentDecisionItem>> SearchAsync(SmartTableParam param, int currentUserId)
        {
            // Visibility is resolved before any filter, so a client predicate can only narrow the
            // channel set and never widen it.
            var visibility = await _visibilityResolver.ResolveForQueueAsync(currentUserId);
            var query = _decisionRepository.Query();

            if (visibility.Level != ChatVisibilityLevel.All)
            {
                // The ids are copied into a list so the later Contains can run against the
                // database as an IN list. With no visible channels the method returns an empty
                // page at once and skips the query.
                var maKenh = visibility.VisibleChannelIds.ToList();
                if (maKenh.Count == 0)
                {
                    return new SmartTableResult<ChatAssignmentDecisionItem>
                    {
                        Items = Array.Empty<ChatAssignmentDecisionItem>(),
                        TotalRecord = 0,
                        NumberOfPages = 0
                    };
                }
                query = query.Where(d => maKenh.Contains(d.ChatChannelId));
            }

            // Each filter below is applied only when its property is present. The id filters also
            // require a positive value, so sending 0 behaves the same as omitting the filter.
            if ((object?)param?.Search?.PredicateObject != null)
            {
                var predicateObject = param.Search.PredicateObject;
                if (predicateObject.ChatChannelId != null)
                {
                    // Copying into a typed local gives the query lambda a plain int to capture.
                    int channelId = predicateObject.ChatChannelId;
                    if (channelId > 0)
                    {
                        query = query.Where(d => d.ChatChannelId == channelId);
                    }
                }
                if (predicateObject.RuleCode != null)
                {
                    string ruleCode = predicateObject.RuleCode;
                    // Surrounding spaces are trimmed, so " least-loaded " matches "least-loaded".
                    // A value that is only whitespace adds no filter.
                    ruleCode = ruleCode.Trim();
                    if (ruleCode.Length > 0)
                    {
                        query = query.Where(d => d.RuleCode == ruleCode);
                    }
                }
                if (predicateObject.ChosenStaffId != null)
                {
                    int staffId = predicateObject.ChosenStaffId;
                    if (staffId > 0)
                    {
                        query = query.Where(d => d.ChosenStaffId == staffId);
                    }
                }
                if (predicateObject.Source != null)
                {
                    ChatDecisionSource source = predicateObject.Source;
                    // Unlike the id filters, Source has no range check, and any supplied value is
                    // compared directly.
                    query = query.Where(d => d.Source == source);
                }
                if (predicateObject.ConversationId != null)
                {
                    int conversationId = predicateObject.ConversationId;
                    if (conversationId > 0)
                    {
                        query = query.Where(d => d.ConversationId == conversationId);
                    }
                }
            }

            // A null param is replaced with a default one. Whatever sort the client sent is
            // overwritten, so pages are always ordered by DecidedAt descending.
            param ??= new SmartTableParam();
            param.Sort = new Sort
            {
                Predicate = nameof(ChatAssignmentDecision.DecidedAt),
                Reverse = true
            };

            // ToItem maps each entity on the page. Names are added afterwards because they come
            // from other repositories and the staff directory.
            var result = await query.ToSmartTableResultAsync(param, ToItem);
            await BoSungTenAsync(result.Items);
            return result;
        }

        /// <summary>
        /// A null CandidatesJson is read as an empty array. Malformed JSON, or JSON that is
        /// literally null, also yields an empty candidate list instead of throwing, so one bad row
        /// cannot fail the whole page. SourceStr gives Replay one label and every other source the
        /// other label.
        /// </summary>
        private static ChatAssignmentDecisionItem ToItem(ChatAssignmentDecision d)
        {
            List<ChatCandidateSnapshot> danhSach;
            try
            {
                danhSach = JsonSerializer.Deserialize<List<ChatCandidateSnapshot>>(d.CandidatesJson ?? "[]", JsonCauHinh)
                           ?? new List<ChatCandidateSnapshot>();
            }
            catch (JsonException)
            {
                danhSach = new List<ChatCandidateSnapshot>();
            }

            return new ChatAssignmentDecisionItem
            {
                Id = d.Id,
                ConversationId = d.ConversationId,
                ChatChannelId = d.ChatChannelId,
                DecidedAt = d.DecidedAt,
                ChosenStaffId = d.ChosenStaffId,
                RuleCode = d.RuleCode ?? string.Empty,
                RuleStr = MoTaLuat(d.RuleCode),
                IsDryRun = d.IsDryRun,
                Source = d.Source,
                SourceStr = d.Source == ChatDecisionSource.Replay ? "Phát lại" : "Chạy thật",
                Note = d.Note ?? string.Empty,
                Candidates = danhSach.Select(c => new ChatDecisionCandidateItem
                {
                    StaffId = c.StaffId,
                    Weight = c.Weight,
                    OpenCount = c.OpenCount,
                    TodayCount = c.TodayCount,
                    Score = c.Score,
                    ExcludedReason = c.ExcludedReason,
                    ExcludedReasonStr = ChatDistributionRules.MoTaLyDo(c.ExcludedReason)
                }).ToList()
            };
        }

        /// <summary>
        /// Works in place on the mapped items, so changes show up in the result that SearchAsync
        /// returns. An empty or null page returns before any lookup is made.
        /// </summary>
        private async Task BoSungTenAsync(IEnumerable<ChatAssignmentDecisionItem> items)
        {
            var danhSach = items?.ToList() ?? new List<ChatAssignmentDecisionItem>();
            if (danhSach.Count == 0)
            {
                return;
            }

            // Collects the candidate ids together with each chosen id, then drops nulls and
            // non-positive values and removes duplicates. For example, candidates 3 and 5 with
            // chosen 5, plus a row with no chosen staff, produce the list [3, 5].
            var maStaff = danhSach
                .SelectMany(i => i.Candidates.Select(c => (int?)c.StaffId).Append(i.ChosenStaffId))
                .Where(x => x.HasValue && x.Value > 0)
                .Distinct()
                .ToList();
            var tenStaff = await _staffDirectory.GetNamesAsync(maStaff);

            var maKenh = danhSach.Select(i => i.ChatChannelId).Distinct().ToList();
            // Only Id and Name are projected into a dictionary keyed by Id. A channel id with no
            // matching row simply leaves ChannelName unset.
            var kenh = await _channelRepository.Query()
                .Where(c => maKenh.Contains(c.Id))
                .Select(c => new { c.Id, c.Name })
                .ToDictionaryAsync(x => x.Id, x => x.Name);

            var maHoiThoai = danhSach.Select(i => i.ConversationId).Distinct().ToList();
            // Conversations are read the same way, keyed by Id, with ExternalUserName as the value
            // that becomes CustomerName.
            var hoiThoai = await _conversationRepository.Query()
                .Where(c => maHoiThoai.Contains(c.Id))
                .Select(c => new { c.Id, c.ExternalUserName })
                .ToDictionaryAsync(x => x.Id, x => x.ExternalUserName);

            foreach (var i in danhSach)
            {
                // The positive check mirrors the id collection above. A chosen id that the
                // directory did not return leaves ChosenStaffName unchanged.
                if (i.ChosenStaffId.HasValue && i.ChosenStaffId.Value > 0
                    && tenStaff.TryGetValue(i.ChosenStaffId.Value, out var tenNguoiChon))
                {
                    i.ChosenStaffName = tenNguoiChon;
                }
                if (kenh.TryGetValue(i.ChatChannelId, out var tenKenh))
                {
                    i.ChannelName = tenKenh;
                }
                if (hoiThoai.TryGetValue(i.ConversationId, out var tenKhach))
                {
                    i.CustomerName = tenKhach;
                }
                foreach (var c in i.Candidates)
                {
                    // A candidate whose id is missing from the returned names keeps its StaffName
                    // as it was.
                    if (tenStaff.TryGetValue(c.StaffId, out var ten))
                    {
                        c.StaffName = ten;
                    }
                }
            }
        }

        /// <summary>
        /// Maps the four known rule codes to display labels. Any other code passes through
        /// unchanged, and null becomes an empty string, so RuleStr is never null.
        /// </summary>
        private static string MoTaLuat(string? ruleCode) => ruleCode switch
        {
            "sticky-customer" => "Khách quen",
            "least-loaded" => "Ít việc nhất",
            "no-candidate" => "Không ai đủ điều kiện",
            "lost-race" => "Đã có người giữ trước",
            _ => ruleCode ?? string.Empty
        };
    }
}
