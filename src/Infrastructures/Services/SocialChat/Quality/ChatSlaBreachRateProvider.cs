using Microsoft.EntityFrameworkCore;

using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality
{
    /// <summary>
    /// Tỉ lệ vi phạm SLA (<c>chat.sla-breach-rate</c>): lần phân bổ bị máy quét SLA thu hồi vì để
    /// khách chờ quá hạn (<see cref="ChatReleaseReason.Overdue"/>) trên tổng số phân bổ trong khoảng
    /// thời gian, tính theo phần trăm.
    /// </summary>
    public class ChatSlaBreachRateProvider : IChatQualityCriterionProvider
    {
        private readonly IRepository<ChatConversationAssignment> _assignmentRepository;

        public ChatSlaBreachRateProvider(IRepository<ChatConversationAssignment> assignmentRepository)
        {
            _assignmentRepository = assignmentRepository;
        }

        public string ProviderCode => "chat.sla-breach-rate";

        public async Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(
            IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
        {
            ArgumentNullException.ThrowIfNull(staffIds);
            ArgumentNullException.ThrowIfNull(window);
            if (staffIds.Count == 0) return new Dictionary<int, ChatQualityRawValue>();

            // Same half-open window as the other assignment-based criteria.
            var luot = await _assignmentRepository.Query()
                .Where(a => staffIds.Contains(a.StaffId)
                         && a.AssignedAt >= window.From && a.AssignedAt < window.To)
                .Select(a => new { a.StaffId, a.ReleaseReason })
                .ToListAsync();

            return staffIds.Distinct().ToDictionary(
                staffId => staffId,
                staffId =>
                {
                    var luotCuaNv = luot.Where(x => x.StaffId == staffId).ToList();
                    // No assignments is "no sample", not a perfect 0%.
                    if (luotCuaNv.Count == 0) return ChatQualityRawValue.KhongCoMau;
                    var viPham = luotCuaNv.Count(x => x.ReleaseReason == ChatReleaseReason.Overdue);
                    return new ChatQualityRawValue
                    {
                        Value = ChatQualityRules.LamTron((decimal)viPham * 100 / luotCuaNv.Count),
                        Sample = luotCuaNv.Count,
                    };
                });
        }
    }
}
