/*
 * Decides which staff member should take an unassigned chat conversation, and records why.
 * TryDistributeAsync checks that the conversation has no holder and that its channel is in
 * distribution mode. It then runs the private EvaluateAsync, which builds a candidate pool from
 * channel staff plus the customer's manager, adjusts weights by quality score, and loads
 * availability, open counts, today's load, recent releases and revoked-read sets before handing
 * them to ChatDistributionRules.Decide. In dry-run mode, or when nobody is chosen, it only writes
 * a decision record. Otherwise it claims through the journal, always logs the result, and notifies
 * only after a successful claim.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using CrmCustomer = Lada.Framework.Data.Domains.Crm.Customer;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Máy phân phối.
    ///
    /// Toàn bộ quyết định là hàm thuần tại <see cref="ChatDistributionRules.Decide"/>; class này
    /// chỉ lo việc đọc dữ liệu vào khung ứng viên, xử lý chế độ thử chạy và ghi nhật ký quyết định.
    /// </summary>
    public class ChatDistributionEngine : IChatDistributionEngine
    {
        /// <summary>
        /// Collaborators are injected once in the constructor and never reassigned, so one engine
        /// instance reads the same settings sources and repositories on every call.
        /// </summary>
        private readonly IRepository<ChatConversation> _conversationRepository;
        private readonly IRepository<ChatChannel> _channelRepository;
        private readonly IRepository<ChatConversationAssignment> _assignmentRepository;
        private readonly IRepository<ChatAssignmentDecision> _decisionRepository;
        private readonly IRepository<CrmCustomer> _customerRepository;
        private readonly IChatChannelStaffService _channelStaffService;
        private readonly IChatAgentAvailabilityResolver _availabilityResolver;
        private readonly IChatDistributionSettings _settings;
        private readonly IChatPresenceSettings _presenceSettings;
        private readonly IChatAssignmentJournal _assignmentJournal;
        private readonly IChatRealtimeNotifier _realtimeNotifier;
        private readonly IChatQualitySettings _qualitySettings;
        private readonly IRepository<ChatQualitySummary> _qualitySummaryRepository;
        private readonly ILogger<ChatDistributionEngine> _logger;

        /// <summary>
        /// Used only to serialize the candidate snapshot stored in CandidatesJson: camelCase names
        /// and no indentation keep the stored column compact.
        /// </summary>
        private static readonly JsonSerializerOptions JsonCauHinh = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };

        public ChatDistributionEngine(
            IRepository<ChatConversation> conversationRepository,
            IRepository<ChatChannel> channelRepository,
            IRepository<ChatConversationAssignment> assignmentRepository,
            IRepository<ChatAssignmentDecision> decisionRepository,
            IRepository<CrmCustomer> customerRepository,
            IChatChannelStaffService channelStaffService,
            IChatAgentAvailabilityResolver availabilityResolver,
            IChatDistributionSettings settings,
            IChatPresenceSettings presenceSettings,
            IChatAssignmentJournal assignmentJournal,
            IChatRealtimeNotifier realtimeNotifier,
            IChatQualitySettings qualitySettings,
            IRepository<ChatQualitySummary> qualitySummaryRepository,
            ILogger<ChatDistributionEngine> logger)
        {
            _conversationRepository = conversationRepository;
            _channelRepository = channelRepository;
            _assignmentRepository = assignmentRepository;
            _decisionRepository = decisionRepository;
            _customerRepository = customerRepository;
            _channelStaffService = channelStaffService;
            _availabilityResolver = availabilityResolver;
            _settings = settings;
            _presenceSettings = presenceSettings;
            _assignmentJournal = assignmentJournal;
            _realtimeNotifier = realtimeNotifier;
            _qualitySettings = qualitySettings;
            _qualitySummaryRepository = qualitySummaryRepository;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<ChatDistributionOutcome> TryDistributeAsync(
            ChatConversation conversation,
            DateTimeOffset now,
            ChatDecisionSource source = ChatDecisionSource.Load)
        {
            ArgumentNullException.ThrowIfNull(conversation);

            // Already-held conversations return before any decision record is written, so this
            // path leaves nothing in the decision log.
            if (conversation.AssignedStaffId.HasValue)
                return new ChatDistributionOutcome { Ran = false, SkipReason = "Hội thoại đã có người giữ" };

            // The channel's AssignmentMode must equal Distribution, as checked in
            // TuPhanPhoiDuocAsync; every other mode stops here without a log entry.
            if (!await TuPhanPhoiDuocAsync(conversation.ChatChannelId))
                return new ChatDistributionOutcome { Ran = false, SkipReason = "Kênh không ở chế độ tự phân phối" };

            // The dry-run flag is read once and reused for both the load counting inside
            // EvaluateAsync and the decision record, so one call never mixes the two modes.
            var thuChay = await _settings.IsDryRunAsync();
            // Automatic distribution passes an empty exclusion list; only the per-candidate
            // reasons computed by ChatDistributionRules.LyDoLoai can remove anyone.
            var result = await EvaluateAsync(conversation, Array.Empty<int>(), now, thuChay: thuChay);

            // Thử chạy hoặc không có ai: chỉ ghi nhật ký để mọi quyết định đều có lý do.
            if (thuChay || result.ChosenStaffId is null)
            {
                // Assigned is false here even when a dry run picked someone; ChosenStaffId still
                // reports that would-be choice so callers can show it.
                await GhiNhatKyAsync(conversation, result, result.RuleCode, thuChay, source, now);
                return new ChatDistributionOutcome
                {
                    Ran = true,
                    Assigned = false,
                    ChosenStaffId = result.ChosenStaffId,
                    RuleCode = result.RuleCode,
                    IsDryRun = thuChay
                };
            }

            // Tranh đua: gán chỉ khi hội thoại vẫn đang mồ côi.
            var chosenId = result.ChosenStaffId.Value;
            // The claim succeeds only if the conversation is still unheld at write time, covering
            // assignments that landed after the AssignedStaffId check above. The rule code
            // "sticky-customer" maps to the Customer reason and anything else to Auto; a null
            // actor id and empty actor name mark the change as made by the engine.
            var duocGan = await _assignmentJournal.TryAssignUnclaimedAsync(
                conversation,
                new ChatAssignmentChange
                {
                    ConversationId = conversation.Id,
                    NewStaffId = chosenId,
                    AssignReason = result.RuleCode == "sticky-customer"
                        ? ChatAssignReason.Customer
                        : ChatAssignReason.Auto,
                    ReleaseReason = ChatReleaseReason.Auto,
                    IsAuto = true,
                    ActorUserId = null,
                    ActorUserName = string.Empty,
                    Note = result.Note
                },
                now);

            // A failed claim replaces the rule code with "lost-race" in both the log and the
            // returned outcome.
            var ruleCode = duocGan ? result.RuleCode : "lost-race";

            // On a lost race the record keeps the candidate snapshot via the with-expression but
            // clears ChosenStaffId, moving the staff id into the note, so the log never shows
            // someone as chosen who did not receive the conversation.
            await GhiNhatKyAsync(conversation, duocGan
                ? result
                : result with
                {
                    ChosenStaffId = null,
                    Note = $"Máy chọn nhân viên #{chosenId} nhưng hội thoại đã có người giữ "
                           + "trước khi ghi kịp — bỏ qua lượt này."
                },
                ruleCode, isDryRun: false, source, now);

            if (duocGan)
            {
                // The chosen staff member's scope is refreshed before the conversation update is
                // pushed; neither is sent when the claim failed.
                await _realtimeNotifier.ScopeChangedAsync(chosenId);
                await _realtimeNotifier.ConversationUpdatedAsync(conversation);
            }

            return new ChatDistributionOutcome
            {
                Ran = true,
                Assigned = duocGan,
                ChosenStaffId = duocGan ? chosenId : null,
                RuleCode = ruleCode,
                IsDryRun = false
            };
        }

        /// <inheritdoc />
        public async Task<ChatDistributionResult> EvaluateAsync(
            ChatConversation conversation,
            IReadOnlyCollection<int> excludedStaffIds,
            DateTimeOffset now)
            => await EvaluateAsync(conversation, excludedStaffIds, now, thuChay: false);

        /// <summary>
        /// Khi thử chạy, tải hôm nay đếm theo nhật ký quyết định thay vì theo lượt gán thật.
        /// </summary>
        private async Task<ChatDistributionResult> EvaluateAsync(
            ChatConversation conversation,
            IReadOnlyCollection<int> excludedStaffIds,
            DateTimeOffset now,
            bool thuChay)
        {
            ArgumentNullException.ThrowIfNull(conversation);

            // This list is changed below: the customer's manager may be appended, and the quality
            // step may rewrite weights in place.
            var phuTrachKenh = await _channelStaffService.GetDistributionCandidatesAsync(conversation.ChatChannelId);

            // Sale phụ trách khách luôn nằm trong khung ứng viên, kể cả khi không phụ trách kênh.
            var stickyStaffId = await SaleCuaKhachAsync(conversation);
            // Holds the manager's id only when the manager is not already a channel candidate,
            // otherwise 0. Example: manager 42 with channel candidates 7 and 9 gives 42, appended
            // with weight 1; manager 7 gives 0 and nothing is appended. The same value is passed
            // to LyDoLoai for every candidate.
            var khongPhuTrachKenh = stickyStaffId.HasValue && phuTrachKenh.All(c => c.StaffId != stickyStaffId.Value)
                ? stickyStaffId.Value
                : 0;
            if (khongPhuTrachKenh > 0)
                phuTrachKenh.Add(new ChatChannelCandidate { StaffId = khongPhuTrachKenh, Weight = 1m });

            // With nobody in the pool, Decide still runs on an empty candidate list so the rule
            // code comes from the rules, and none of the count queries below run.
            if (phuTrachKenh.Count == 0)
            {
                return ChatDistributionRules.Decide(new ChatDistributionInput
                {
                    Candidates = Array.Empty<ChatDistributionCandidate>(),
                    StickyStaffId = stickyStaffId,
                    IsAnonymous = conversation.IsAnonymous,
                    HasCustomer = conversation.CustomerId.HasValue
                });
            }

            // This one id list feeds every batch query, so each count is a single round trip
            // rather than one per candidate.
            var maNhanVien = phuTrachKenh.Select(c => c.StaffId).ToList();

            // Điểm chất lượng điều chỉnh trọng số phân phối.
            // Tắt / chưa có điểm / trọng số ghi đè → giữ nguyên trọng số gốc.
            await ApDungTrongSoChatLuongAsync(phuTrachKenh, maNhanVien);

            var tinhSan = await _availabilityResolver.GetEffectiveStatusesAsync(maNhanVien, now);
            var tranMo = await _settings.GetMaxOpenPerStaffAsync();
            var quangNghi = await _settings.GetReleaseCooldownMinutesAsync();

            // Staff with no open conversations or no assignments are simply absent from these
            // dictionaries; the lookups below turn absence into 0 or null.
            var dangGiuRaw = await DemHoiThoaiDangGiuAsync(maNhanVien);
            var taiRaw = await DemTaiHomNayAsync(maNhanVien, now, thuChay);

            // Quyền xem & mức “mới nhả” tính riêng cho hội thoại đang xét, một lần trước vòng ứng viên.
            var vuaNha = await VuaNhaHoiThoaiNayAsync(conversation.Id, quangNghi, now);
            var biCatQuyenXem = await BiCatQuyenXemAsync(conversation.Id);

            // The open count is used twice: as OpenCount in the snapshot and as the figure
            // LyDoLoai compares against the per-staff cap tranMo.
            var ungVien = phuTrachKenh.Select(c => new ChatDistributionCandidate
            {
                StaffId = c.StaffId,
                Weight = c.Weight,
                OpenCount = dangGiuRaw.TryGetValue(c.StaffId, out var so) ? so : 0,
                TodayCount = taiRaw.TryGetValue(c.StaffId, out var tai) ? tai.Item1 : 0,
                LastAssignedAt = taiRaw.TryGetValue(c.StaffId, out var hom) ? hom.Item2 : null,
                Exclusion = ChatDistributionRules.LyDoLoai(
                    c.StaffId,
                    khongPhuTrachKenh,
                    tinhSan,
                    dangGiuRaw.TryGetValue(c.StaffId, out var giu) ? giu : 0,
                    tranMo,
                    vuaNha,
                    excludedStaffIds,
                    biCatQuyenXem)
            }).ToList();

            return ChatDistributionRules.Decide(new ChatDistributionInput
            {
                Candidates = ungVien,
                StickyStaffId = stickyStaffId,
                IsAnonymous = conversation.IsAnonymous,
                HasCustomer = conversation.CustomerId.HasValue
            });
        }

        /// <summary>Nhân hệ số chất lượng vào trọng số gốc của kênh.</summary>
        private async Task ApDungTrongSoChatLuongAsync(List<ChatChannelCandidate> ungVien, IReadOnlyCollection<int> maNhanVien)
        {
            // With quality not affecting distribution, weights stay exactly as the channel
            // returned them.
            if (!await _qualitySettings.AffectsDistributionAsync())
                return;

            var ds = maNhanVien.ToList();
            // If several summary rows exist for one staff member they are all fetched, and the
            // grouping below keeps the smallest DistributionWeight.
            var ho = await _qualitySummaryRepository.Query()
                .Where(s => ds.Contains(s.StaffId))
                .Select(s => new { s.StaffId, s.DistributionWeight })
                .ToListAsync();
            // No summaries for any candidate means no weight changes.
            if (ho.Count == 0)
                return;

            var chanDung = ho.GroupBy(x => x.StaffId).ToDictionary(g => g.Key, g => g.Min(x => x.DistributionWeight));
            foreach (var c in ungVien)
            {
                // Staff with a weight override, or without a summary, keep their base weight.
                // Otherwise the base weight is multiplied by ChatQualityRules.Kep of the factor,
                // with 0.4 and 1.3 as its other arguments, and the product goes through
                // ChatQualityRules.LamTron.
                if (!c.HasWeightOverride && chanDung.TryGetValue(c.StaffId, out var heSo))
                    c.Weight = ChatQualityRules.LamTron(c.Weight * ChatQualityRules.Kep(heSo, 0.4m, 1.3m));
            }
        }

        /// <summary>
        /// Những nhân viên đã được gán hội thoại này nhưng KHÔNG còn được xem (KeepReadAccess=false).
        /// </summary>
        private async Task<List<int>> BiCatQuyenXemAsync(int conversationId)
        {
            // Distinct is needed because one staff member can have several assignment rows for the
            // same conversation.
            return await _assignmentRepository.Query()
                .Where(a => a.ConversationId == conversationId && !a.KeepReadAccess)
                .Select(a => a.StaffId)
                .Distinct()
                .ToListAsync();
        }

        /// <summary>Số hội thoại chưa đóng do mỗi nhân viên giữ.</summary>
        private async Task<Dictionary<int, int>> DemHoiThoaiDangGiuAsync(List<int> staffIds)
        {
            // Only conversations not in Closed status count; the AssignedStaffId null check is
            // what makes .Value in the filter and grouping valid.
            return await _conversationRepository.Query()
                .Where(c => c.AssignedStaffId != null
                    && staffIds.Contains(c.AssignedStaffId.Value)
                    && c.Status != ChatConversationStatus.Closed)
                .GroupBy(c => c.AssignedStaffId!.Value)
                .Select(g => new { StaffId = g.Key, So = g.Count() })
                .ToDictionaryAsync(x => x.StaffId, x => x.So);
        }

        /// <summary>
        /// Tải hôm nay của mỗi nhân viên: số lượt được gán từ đầu ngày (theo múi giờ làm việc) và lần gán gần nhất.
        /// Khi thử chạy thì đếm theo nhật ký quyết định.
        /// </summary>
        private async Task<Dictionary<int, (int, DateTimeOffset?)>> DemTaiHomNayAsync(List<int> staffIds, DateTimeOffset now, bool thuChay)
        {
            var gioLam = await _presenceSettings.GetWorkingHoursAsync();
            // Start of day uses the working-hours offset, so a staff member's today count does not
            // reset at UTC midnight.
            var dauNgay = DauNgay(now, gioLam.Offset);

            // In dry-run no real assignments are made, so load comes from logged decisions
            // instead.
            if (thuChay)
                return await DemTaiThuChayAsync(staffIds, dauNgay);

            // Today counts only assignments at or after the start of day, but Last is the latest
            // assignment over the whole history, so it can fall on an earlier day.
            var ds = await _assignmentRepository.Query()
                .Where(a => staffIds.Contains(a.StaffId))
                .GroupBy(a => a.StaffId)
                .Select(g => new
                {
                    StaffId = g.Key,
                    Today = g.Count(a => a.AssignedAt >= dauNgay),
                    Last = (DateTimeOffset?)g.Max(a => a.AssignedAt)
                })
                .ToListAsync();

            return ds.ToDictionary(x => x.StaffId, x => (x.Today, x.Last));
        }

        /// <summary>Tải khi thử chạy — đếm theo các quyết định đã ghi nhật ký.</summary>
        private async Task<Dictionary<int, (int, DateTimeOffset?)>> DemTaiThuChayAsync(List<int> staffIds, DateTimeOffset dauNgay)
        {
            // Counts every Load-source decision that named a staff member, whether or not IsDryRun
            // was set. Redistribution decisions with another source are ignored.
            var ds = await _decisionRepository.Query()
                .Where(d => d.ChosenStaffId != null
                    && staffIds.Contains(d.ChosenStaffId.Value)
                    && d.Source == ChatDecisionSource.Load)
                .GroupBy(d => d.ChosenStaffId!.Value)
                .Select(g => new
                {
                    StaffId = g.Key,
                    Today = g.Count(d => d.DecidedAt >= dauNgay),
                    Last = (DateTimeOffset?)g.Max(d => d.DecidedAt)
                })
                .ToListAsync();

            return ds.ToDictionary(x => x.StaffId, x => (x.Today, x.Last));
        }

        /// <summary>
        /// Vài phút gần đây vừa bị gỡ/chuyển khỏi hội thoại NÀY — chống “ném lại đúng họ”.
        /// </summary>
        private async Task<HashSet<int>> VuaNhaHoiThoaiNayAsync(int conversationId, int quangNghiPhut, DateTimeOffset now)
        {
            // A cooldown of zero or less turns the recent-release rule off without a query.
            if (quangNghiPhut <= 0)
                return new HashSet<int>();

            // Example: with a 15-minute cooldown and now at 10:00, anyone released from this
            // conversation at 09:45 or later is returned.
            var moc = now.AddMinutes(-quangNghiPhut);
            var ds = await _assignmentRepository.Query()
                .Where(a => a.ConversationId == conversationId
                    && a.ReleasedAt != null
                    && a.ReleasedAt >= moc)
                .Select(a => a.StaffId)
                .Distinct()
                .ToListAsync();
            var tap = new HashSet<int>();
            foreach (var id in ds)
                tap.Add(id);
            return tap;
        }

        /// <summary>
        /// Sale phụ trách khách; null nếu khách ẩn danh hoặc chưa có người phụ trách.
        /// </summary>
        private async Task<int?> SaleCuaKhachAsync(ChatConversation conversation)
        {
            // With no customer link there is no sticky manager, and EvaluateAsync then uses
            // channel staff only.
            if (conversation.IsAnonymous || !conversation.CustomerId.HasValue)
                return null;

            var sale = await _customerRepository.Query()
                .Where(c => c.Id == conversation.CustomerId.Value)
                .Select(c => c.ManagerId)
                .FirstOrDefaultAsync();

            // A missing customer row, a null manager or a non-positive id all give null.
            return sale is > 0 ? sale : null;
        }

        /// <summary>Chỉ kênh ở chế độ phân phối mới đi qua engine.</summary>
        private async Task<bool> TuPhanPhoiDuocAsync(int chatChannelId)
        {
            var che = await _channelRepository.Query()
                .Where(c => c.Id == chatChannelId)
                .Select(c => c.AssignmentMode)
                .FirstOrDefaultAsync();

            // If no channel row is found, the default enum value is compared instead.
            return che == ChatAssignmentMode.Distribution;
        }

        /// <summary>Đầu ngày theo múi giờ cấu hình — “tải hôm nay” đếm theo ca, không đếm theo UTC rồi lệch bình minh.</summary>
        public static DateTimeOffset DauNgay(DateTimeOffset moc, TimeSpan offset)
        {
            // Example: 23:30 UTC with an offset of +07:00 is 06:30 on the next local day, so the
            // result is local midnight of that day, which is 17:00 UTC on the original UTC day.
            var o = moc.ToOffset(offset);
            return new DateTimeOffset(o.Year, o.Month, o.Day, 0, 0, 0, offset);
        }

        /// <summary>
        /// Ghi nhật ký quyết định — kể cả “không có ai” để đối soát sau này.
        /// “Không có ai” lặp lại liên tiếp thì bỏ trùng.
        /// </summary>
        private async Task GhiNhatKyAsync(
            ChatConversation conversation,
            ChatDistributionResult quyetDinh,
            string ruleCode,
            bool isDryRun,
            ChatDecisionSource source,
            DateTimeOffset now)
        {
            // Consecutive "no-candidate" outcomes for the same conversation are written once. The
            // check looks only at the latest record, so the next "no-candidate" after any other
            // rule is logged again.
            if (ruleCode == "no-candidate"
                && await LanTruocCungKhongAiNhanAsync(conversation.Id))
                return;

            // The full candidate snapshot, including exclusion reasons, is stored as JSON so the
            // choice can be checked later. The note is cut to 500 characters.
            var nhatKy = new ChatAssignmentDecision
            {
                ConversationId = conversation.Id,
                ChatChannelId = conversation.ChatChannelId,
                DecidedAt = now,
                ChosenStaffId = quyetDinh.ChosenStaffId,
                RuleCode = ruleCode,
                CandidatesJson = JsonSerializer.Serialize(quyetDinh.Candidates, JsonCauHinh),
                IsDryRun = isDryRun,
                Source = source,
                Note = CatBot(quyetDinh.Note, 500),
                CreatedTime = now,
                UpdatedTime = now,
                CreatedByUserName = "Máy phân phối",
                UpdatedByUserName = "Máy phân phối"
            };

            await _decisionRepository.InsertAsync(nhatKy);

            _logger.LogDebug(
                "Phân phối hội thoại {ConversationId} kênh {ChannelId}: luật {RuleCode}, chọn {StaffId}, thử chạy {DryRun}",
                conversation.Id, conversation.ChatChannelId, ruleCode, quyetDinh.ChosenStaffId, isDryRun);
        }

        /// <summary>Quyết định gần nhất của hội thoại có phải “không có ai nhận” không.</summary>
        private async Task<bool> LanTruocCungKhongAiNhanAsync(int conversationId)
        {
            // The latest record is found by DecidedAt, with Id breaking ties between records that
            // share a timestamp; a conversation with no records gives null and therefore false.
            var lanTruoc = await _decisionRepository.Query()
                .Where(d => d.ConversationId == conversationId)
                .OrderByDescending(d => d.DecidedAt)
                .ThenByDescending(d => d.Id)
                .Select(d => d.RuleCode)
                .FirstOrDefaultAsync();

            return lanTruoc == "no-candidate";
        }

        /// <summary>
        /// Null or empty input gives an empty string; longer text keeps its first max characters,
        /// so a 600-character note becomes its first 500.
        /// </summary>
        private static string CatBot(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            return value.Length <= max ? value : value.Substring(0, max);
        }
    }
}
