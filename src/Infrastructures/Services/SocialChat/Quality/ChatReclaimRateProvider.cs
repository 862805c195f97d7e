/*
 * Computes, for each requested staff member, the percentage of conversation assignments made
 * inside a time window whose release reason is one of the reclaim reasons, together with the
 * sample size. All matching assignments for the whole staff list are loaded in one query, then
 * counted per staff member in memory.
 */
using Microsoft.EntityFrameworkCore;

using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality
{
    /// <summary>
    /// Tỉ lệ hội thoại bị thu hồi (<c>chat.reclaim-rate</c>): lần phân bổ mà hội thoại bị THU HỒI trên tổng
    /// số phân bổ trong khoảng thời gian, tính theo phần trăm.
    /// </summary>
    public class ChatReclaimRateProvider : IChatQualityCriterionProvider
    {
        /// <summary>Các lý do được tính là bị <b>thu hồi</b>.</summary>
        public static readonly IReadOnlySet<ChatReleaseReason> LyDoTinhLaBiThuHoi = new HashSet<ChatReleaseReason>
        {
            ChatReleaseReason.NoTimeout,
            ChatReleaseReason.ThuHoiThuCong,
            ChatReleaseReason.ChamTienNapTimeout,
        };
        private readonly IRepository<ChatConversationAssignment> _assignmentRepository;

        public ChatReclaimRateProvider(IRepository<ChatConversationAssignment> assignmentRepository)
        {
            _assignmentRepository = assignmentRepository;
        }

        public string ProviderCode => "chat.reclaim-rate";

        public async Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(
            IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
        {
            ArgumentNullException.ThrowIfNull(staffIds);
            ArgumentNullException.ThrowIfNull(window);
            // An empty staff list returns an empty dictionary without touching the database.
            if (staffIds.Count == 0) return new Dictionary<int, ChatQualityRawValue>();

            // The window is half-open: AssignedAt may equal From but must be before To.
            var luot = await _assignmentRepository.Query()
                .Where(a => staffIds.Contains(a.StaffId)
                         && a.AssignedAt >= window.From && a.AssignedAt < window.To)
                .Select(a => new { a.StaffId, a.ReleaseReason })
                .ToListAsync();

            // Each requested id gets an entry, and a duplicate id in staffIds makes ToDictionary
            // throw.
            return staffIds.ToDictionary(
                staffId => staffId,
                staffId =>
                {
                    var luotCuaNv = luot.Where(x => x.StaffId == staffId).ToList();
                    // Staff with no assignments in the window get KhongCoMau instead of a zero
                    // rate.
                    if (luotCuaNv.Count == 0) return ChatQualityRawValue.KhongCoMau;
                    // Assignments with a null ReleaseReason count toward the total but never as
                    // reclaimed.
                    var biThuHoi = luotCuaNv.Count(x =>
                        x.ReleaseReason.HasValue && LyDoTinhLaBiThuHoi.Contains(x.ReleaseReason.Value));
                    // The decimal cast avoids integer division, so 3 reclaimed out of 8 gives 300
                    // / 8 = 37.5 before LamTron.
                    return new ChatQualityRawValue
                    {
                        Value = ChatQualityRules.LamTron((decimal)biThuHoi * 100 / luotCuaNv.Count),
                        Sample = luotCuaNv.Count,
                    };
                });
        }
    }
}
