/*
 * Hands conversations back to a returning staff member after they were temporarily given to
 * someone else. It finds conversations where this staff member's assignment was released with
 * Auto_ChuaDangNhap and the only open assignment, made with BanGiao_NguoiPhuTrachDiLam, belongs to
 * someone else. It then moves each one back through DoiNguoiPhuTrachAsync and returns how many
 * moved.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public partial class ChatAgentPresenceService : IChatAgentPresenceService
{
    public async Task<int> XuLyDiLamLaiAsync(
        int staffId,
        int actorUserId, string actorUserName, DateTimeOffset now)
    {
        // 1. Lọc Ids: conversation mà user từng được giao, đã bị nhả với lý do chưa đăng nhập.
        var tungBiLay = await _assignmentRepository.Query()
            .Where(a => a.StaffId == staffId
                     && a.ReleasedAt != null
                     && a.ReleaseReason == ChatReleaseReason.Auto_ChuaDangNhap)
            .Select(a => a.ConversationId).Distinct()
            .ToListAsync();
        // Returning here skips the history query when no conversation qualifies.
        if (tungBiLay.Count == 0) return 0;

        // 1b. Lấy lịch sử giao của các conversation đó để tìm người đang giữ hộ.
        var lichSu = await _assignmentRepository.Query()
            .Where(a => tungBiLay.Contains(a.ConversationId))
            .Select(a => new { a.ConversationId, a.StaffId, a.AssignedAt, a.ReleasedAt, a.AssignReason, a.ReleaseReason, a.KeepReadAccess })
            .ToListAsync();
        var dangGiuHoIds = new List<int>();
        // History is grouped in memory, one group per conversation.
        foreach (var grp in lichSu.GroupBy(a => a.ConversationId))
        {
            var dangMoList = grp.Where(a => a.ReleasedAt == null).ToList();
            // A conversation with no open assignment, or with several, is skipped as ambiguous.
            if (dangMoList.Count != 1) continue;
            var dangMo = dangMoList[0];
            if (dangMo.AssignReason != ChatAssignReason.BanGiao_NguoiPhuTrachDiLam || dangMo.StaffId == staffId) continue;
            // This takes the release closest to the open assignment's start, at or before it, with
            // ties broken by the later AssignedAt. For example, if staffId was released at 09:00
            // with Auto_ChuaDangNhap and B was assigned at 09:00, that release is chosen.
            var before = grp.Where(a => a.ReleasedAt != null && a.ReleasedAt <= dangMo.AssignedAt)
                .OrderByDescending(a => a.ReleasedAt).ThenByDescending(a => a.AssignedAt).FirstOrDefault();
            if (before is null || before.StaffId != staffId || before.ReleaseReason != ChatReleaseReason.Auto_ChuaDangNhap) continue;
            if (!grp.Any(a => a.StaffId == staffId && a.ReleasedAt == null)) dangGiuHoIds.Add(grp.Key);
        }
        if (dangGiuHoIds.Count == 0) return 0;

        // 2. Lọc tiếp theo assigned_staff_id khác user đó và status != Closed.
        var conversations = await _conversationRepository.Query()
            .Where(c => dangGiuHoIds.Contains(c.Id)
                     && c.AssignedStaffId != null
                     && c.AssignedStaffId != staffId
                     && c.Status != ChatConversationStatus.Closed)
            .ToListAsync();

        int daXuLy = 0;
        // Ordering by Id keeps the processing order the same on every run.
        foreach (var conversation in conversations.OrderBy(c => c.Id))
        {
            // The query filter guarantees AssignedStaffId is not null here.
            var nguoiDangPhuTrach = conversation.AssignedStaffId!.Value;

            // Channel may không cho user mới nhận: bỏ qua luôn (không disturb người cũ).
            if (!await _channelStaffService.IsAssignableToChannelAsync(conversation.ChatChannelId, staffId))
                continue;

            await DoiNguoiPhuTrachAsync(
                conversation, nguoiDangPhuTrach, staffId,
                actorUserId, actorUserName,
                "Người phụ trách đi làm lại, nhận lại hội thoại đã uỷ quyền tạm", now,
                ChatAssignReason.NhanLai_NguoiPhuTrachDiLamLai,
                ChatReleaseReason.DiChuyen_DaXuLy);
            daXuLy++;
        }

        // Conversations skipped by the channel check are not counted.
        return daXuLy;
    }
}
