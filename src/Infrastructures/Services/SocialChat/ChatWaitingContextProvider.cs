using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Lấy bối cảnh chờ cho Hộp xử lý một lần (đủ mọi giá trị cấu hình), từ repository để dùng bộ lọc toàn cục.
    /// Chỉ tải giờ làm việc của những người đang thực sự là phụ trách (không quét cả nhân sự) và lịch biểu của kênh chưa được cầm.
    /// </summary>
    public class ChatWaitingContextProvider : IChatWaitingContextProvider
    {
        private readonly IChatSlaSettings _slaSettings;
        private readonly IChatDistributionSettings _distributionSettings;
        private readonly IRepository<ChatChannel> _channelRepository;
        private readonly IChatChannelCoverageService _coverage;

        public ChatWaitingContextProvider(
            IChatSlaSettings slaSettings,
            IChatDistributionSettings distributionSettings,
            IRepository<ChatChannel> channelRepository,
            IChatChannelCoverageService coverage)
        {
            _slaSettings = slaSettings;
            _distributionSettings = distributionSettings;
            _channelRepository = channelRepository;
            _coverage = coverage;
        }

        public async Task<ChatWaitingContext> GetAsync(IReadOnlyCollection<ChatConversation> conversations, DateTimeOffset now)
        {
            var reminderMinutes = await _slaSettings.GetRemindMinutesAsync();
            var queueAlertMinutes = await _distributionSettings.GetQueueAlertMinutesAsync();
            var context = new ChatWaitingContext(reminderMinutes, queueAlertMinutes);

            // 1) Giai đoạn 1: kênh + mốc chờ của mọi hội thoại đang chủ động.
            var dangCho = (conversations ?? Array.Empty<ChatConversation>())
                .Where(c => c is not null)
                .Select(c => (Conversation: c, MocCho: ChatSlaRules.WaitingSince(c.WaitingSinceAt, c.AssignedAt, c.Status)))
                .Where(x => x.MocCho.HasValue)
                .ToList();
            // Null input, null items and conversations with no waiting mark all end here with only
            // the two thresholds set.
            if (dangCho.Count == 0)
            {
                return context;
            }

            var kenhIds = dangCho.Select(x => x.Conversation.ChatChannelId).Distinct().ToList();

            // 2) Chỉ giữ những hội thoại thuộc kênh đang bật tự phân phối.
            var kenhTuPhanPhoi = (await _channelRepository.Query()
                    .Where(k => kenhIds.Contains(k.Id) && k.AssignmentMode == ChatAssignmentMode.RoundRobin)
                    .Select(k => k.Id)
                    .ToListAsync())
                .ToHashSet();
            dangCho = dangCho.Where(x => kenhTuPhanPhoi.Contains(x.Conversation.ChatChannelId)).ToList();
            if (dangCho.Count == 0)
            {
                return context;
            }

            // A staff id of zero, negative or null counts as unassigned, and the same test splits
            // the unassigned list below.
            var nguoiCam = dangCho
                .Where(x => x.Conversation.AssignedStaffId > 0)
                .Select(x => x.Conversation.AssignedStaffId!.Value)
                .Distinct()
                .ToList();

            // 3) Giai đoạn 2: cần đến những người còn là người cầm (để áp giờ làm việc) và những kênh chưa được cầm (để đọc lịch biểu).
            //    Chỉ tải giờ làm việc của những người đang cầm; không quét cả nhân sự.
            var hoiThoaiChuaCam = dangCho.Where(x => !(x.Conversation.AssignedStaffId > 0)).ToList();
            // The coverage window starts at the earliest wait among unassigned conversations, e.g.
            // waits from 10:00 and 10:20 give 10:00 to now; with none, the window is empty at now.
            var batch = await _coverage.LoadAsync(
                hoiThoaiChuaCam.Select(x => x.Conversation.ChatChannelId).Distinct().ToList(),
                hoiThoaiChuaCam.Count > 0 ? hoiThoaiChuaCam.Min(x => x.MocCho!.Value) : now,
                now,
                nguoiCam);

            // A holder with no stored working hours is treated as always open, so their
            // conversations are never held back as off-shift.
            var holderWorkingHours = nguoiCam.ToDictionary(
                id => id,
                id => batch.WorkingHours.TryGetValue(id, out var h) ? h.Hours : ChatWorkingHours.AlwaysOpen);

            // The two maps are added through a copy of the record, so the thresholds set above
            // carry over.
            return context with { HolderWorkingHours = holderWorkingHours, ChannelCoverage = batch.Channels };
        }
    }
}
