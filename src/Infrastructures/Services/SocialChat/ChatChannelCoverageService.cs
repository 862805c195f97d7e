/*
 * Builds chat coverage for a set of channels over a time window in one batch. It cleans the
 * requested channel ids and extra staff ids, then loads each channel's staff who can receive
 * distribution. It fetches working hours once for those staff plus the extra ids, then loads their
 * Online/Away presence logs and whether they are still employed. Each staff id becomes a
 * ChatCoverageCandidate, and ChatCoverage.Build turns each channel's candidates into one
 * ChatCoverage. The returned ChatCoverageBatch holds both the per-channel results and the
 * working-hours map, so callers who only want hours can pass no channels.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <inheritdoc cref="IChatChannelCoverageService" />
    public class ChatChannelCoverageService : IChatChannelCoverageService
    {
        /// <summary>
        /// The injected collaborators are stored once, and LoadAsync keeps everything else in
        /// locals, so repeated calls share no data between them.
        /// </summary>
        private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
        private readonly IRepository<ChatAgentPresenceLog> _presenceLogRepository;
        private readonly IUserRepository<User> _userRepository;
        private readonly IChatStaffWorkingHoursProvider _staffWorkingHours;
        private readonly ILogger<ChatChannelCoverageService> _logger;

        public ChatChannelCoverageService(
            IRepository<ChatChannelStaff> channelStaffRepository,
            IRepository<ChatAgentPresenceLog> presenceLogRepository,
            IUserRepository<User> userRepository,
            IChatStaffWorkingHoursProvider staffWorkingHours,
            ILogger<ChatChannelCoverageService> logger)
        {
            _channelStaffRepository = channelStaffRepository;
            _presenceLogRepository = presenceLogRepository;
            _userRepository = userRepository;
            _staffWorkingHours = staffWorkingHours;
            _logger = logger;
        }

        /// <inheritdoc />
        public async Task<ChatCoverageBatch> LoadAsync(
            IReadOnlyCollection<int> chatChannelIds,
            DateTimeOffset from,
            DateTimeOffset to,
            IReadOnlyCollection<int> alsoLoadWorkingHoursOf = null)
        {
            // A null collection counts as empty, and ids that are zero, negative or repeated are
            // dropped, so [3, 0, 3, -1, 5] becomes [3, 5].
            var kenh = (chatChannelIds ?? [])
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            var nguoiCanGio = (alsoLoadWorkingHoursOf ?? [])
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            // Không có kênh lẫn không có ai cho xin giờ làm → thôi, khỏi chạm DB.
            if (kenh.Count == 0 && nguoiCanGio.Count == 0)
            {
                // Returning here means no repository or working-hours provider call is made.
                return ChatCoverageBatch.Empty;
            }

            // ---- 2. AI PHỤ TRÁCH TỪNG KÊNH ---------------------------------
            // Gộp tất cả kênh vào một truy vấn, nhưng vẫn tách từng kênh ở đầu ra:
            // đếm xong cần biết kênh nào bị bỏ trống.
            var nguoiTheoKenh = kenh.ToDictionary(id => id, _ => new List<int>());
            if (kenh.Count > 0)
            {
                var moiQuanHe = await _channelStaffRepository.Query()
                    .Where(s => kenh.Contains(s.ChatChannelId))
                    .Where(ChatChannelStaffService.IsDistributionCandidate)
                    .Select(s => new { s.ChatChannelId, s.StaffId })
                    .ToListAsync();

                // Every channel was first given an empty list, so a channel with no matching staff
                // rows keeps that list and still gets a coverage entry. The grouping only replaces
                // lists for channels that have rows.
                foreach (var nhom in moiQuanHe.GroupBy(d => d.ChatChannelId))
                {
                    // Staff ids are made distinct and sorted in ascending order within each
                    // channel, so rows for staff 9, 4, 9 become [4, 9] and candidates reach Build
                    // in a stable order.
                    nguoiTheoKenh[nhom.Key] = nhom.Select(d => d.StaffId).Distinct().OrderBy(id => id).ToList();
                }
            }

            // Someone on several channels appears once here, so their logs and employment are
            // loaded once rather than once per channel.
            var tatCaUngVien = nguoiTheoKenh.Values
                .SelectMany(ids => ids)
                .Distinct()
                .ToList();

            // ---- 3. GIỜ LÀM ------------------------------------------------
            // Một lượt duy nhất cho cả hai nhóm.
            var gioLam = await _staffWorkingHours.GetManyAsync(tatCaUngVien.Union(nguoiCanGio).ToList());

            if (kenh.Count == 0)
            {
                // Chỉ đến xin giờ, không xếp tải.
                return new ChatCoverageBatch { Channels = new Dictionary<int, ChatCoverage>(), WorkingHours = gioLam };
            }

            // ---- 4. NHẬT KÝ TRẠNG THÁI -------------------------------------
            var batDau = ChatCoverage.ClampFrom(from, to);
            // ClampFrom can move the start later. When it does, the log records the requested
            // start, its length in days, the MaxSpan limit and the start actually used for the log
            // query.
            if (batDau > from)
            {
                _logger.LogInformation(
                    "Đồng hồ hàng chờ: khoảng cần đếm từ {RequestedFrom} dài {Days:N0} ngày, vượt trần {MaxDays} ngày — chỉ đếm từ {From}",
                    from, (to - from).TotalDays, ChatCoverage.MaxSpan.TotalDays, batDau);
            }

            var nhatKyTheoNguoi = new Dictionary<int, List<ChatPresenceSpan>>();
            var conLamViec = new HashSet<int>();

            // If no channel has any staff, both maps stay empty and neither the log query nor the
            // user query runs.
            if (tatCaUngVien.Count > 0)
            {
                var toi = ChatCoverage.LoadUntil(to);

                // Only Online and Away logs that overlap the window are kept: each must start
                // before the upper bound and be either still open (null ToTime) or ended after the
                // clamped start.
                var moiNhatKy = await _presenceLogRepository.Query()
                    .Where(l => tatCaUngVien.Contains(l.StaffId)
                        && (l.Status == ChatAgentStatus.Online || l.Status == ChatAgentStatus.Away)
                        && l.FromTime < toi
                        && (l.ToTime == null || l.ToTime > batDau))
                    .Select(l => new { l.StaffId, l.Status, l.FromTime, l.ToTime, l.ExpiresAt })
                    .ToListAsync();

                foreach (var nhom in moiNhatKy.GroupBy(l => l.StaffId))
                {
                    nhatKyTheoNguoi[nhom.Key] = nhom
                        .Select(l => new ChatPresenceSpan(l.Status, l.FromTime, l.ToTime, l.ExpiresAt))
                        .ToList();
                }

                // Employment is checked against the current time, not the requested window, so
                // someone who has since left is marked resigned even when an earlier window is
                // loaded.
                var coTkChatHopLe = await _userRepository.Query()
                    .Where(u => tatCaUngVien.Contains(u.Id))
                    .Where(ChatAgentAvailabilityResolver.IsStillEmployed(DateTimeHelper.CurrentTime()))
                    .Select(u => u.Id)
                    .ToListAsync();
                conLamViec = coTkChatHopLe.ToHashSet();
            }

            // ---- 5. DỰNG MỌI KÊNH Ở ĐÂY, một lần ---------------------------
            var ketQua = new Dictionary<int, ChatCoverage>(kenh.Count);
            foreach (var (chatChannelId, nguoiIds) in nguoiTheoKenh)
            {
                // A candidate with no working-hours entry falls back to
                // ChatWorkingHours.AlwaysOpen, and one with no logs gets an empty list. Anyone the
                // employment query did not return is flagged IsResigned.
                var ungVien = nguoiIds.Select(id => new ChatCoverageCandidate(
                    id,
                    gioLam.TryGetValue(id, out var g) ? g.Hours : ChatWorkingHours.AlwaysOpen,
                    (IReadOnlyList<ChatPresenceSpan>)(nhatKyTheoNguoi.TryGetValue(id, out var nk) ? nk : new List<ChatPresenceSpan>()),
                    IsResigned: !conLamViec.Contains(id)));

                // Build receives the requested from, not the clamped start that limited the log
                // query.
                ketQua[chatChannelId] = ChatCoverage.Build(ungVien, from, to);
            }

            // WorkingHours also holds the ids from alsoLoadWorkingHoursOf, not only the channel
            // staff.
            return new ChatCoverageBatch { Channels = ketQua, WorkingHours = gioLam };
        }
    }
}
