using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class ChatAgentPresenceService : IChatAgentPresenceService
    {
        public async Task<int> PickChannelReceiverAsync(
            int fromStaffId,
            int toStaffId,
            int chatChannelId,
            DateTimeOffset now,
            int loaiTru = 0)
        {
            if (toStaffId > 0)
            {
                // An explicit recipient skips the readiness and load checks; only channel
                // assignability is tested, and 0 means nobody could be chosen.
                return await _channelStaffService.IsAssignableToChannelAsync(chatChannelId, toStaffId)
                    ? toStaffId
                    : 0;
            }

            // CHỐT 2 (0029 §2): người nhận vào là thành viên ĐANG BẬT của kênh VÀ đang
            // SẴN SÀNG nhận khách — không chỉ thành viên, tránh chuyển nhầm tới người bận/rảnh rỗi hộ.
            var ungVien = (await _channelStaffService.GetActiveStaffIdsAsync(chatChannelId))
                .Where(id => id != fromStaffId && id != loaiTru)
                .ToList();
            if (ungVien.Count == 0)
            {
                return 0;
            }

            var trangThai = await _availabilityResolver.GetEffectiveStatusesAsync(ungVien, now);
            // An id missing from the resolved statuses counts as not ready, so it is never chosen.
            var sanSang = ungVien.Where(id => trangThai.TryGetValue(id, out var t) && ChatAgentAvailability.NhanKhachMoiDuoc(t)).ToList();
            if (sanSang.Count == 0)
            {
                // Người còn lại không ai sẵn sàng (bận/rảnh rỗi/tạm nghỉ) → rơi về "không nhận
                // được ai", y như không có người nào trong kênh (0 → hội thoại sang Chờ tiếp nhận).
                return 0;
            }

            // staffName không còn — id duy nhất để vừa đếm tải (GroupBy) vừa chọn người cân bằng tải.
            var hoiThoaiMo = _conversationRepository.Query()
                .Where(c => c.AssignedStaffId != null && sanSang.Contains(c.AssignedStaffId.Value) && c.Status != ChatConversationStatus.Closed);

            // The count covers only ready candidates and every non-closed status, so one query
            // gives each candidate's current load.
            var tai = await hoiThoaiMo.GroupBy(c => c.AssignedStaffId!.Value)
                .Select(g => new { StaffId = g.Key, So = g.Count() })
                .ToDictionaryAsync(x => x.StaffId, x => x.So);

            // Người ít việc nhất; hòa → id nhỏ trước (ghi trong doc 0029).
            var nguoiNhan = sanSang.OrderBy(id => tai.TryGetValue(id, out var c) ? c : 0).ThenBy(id => id).First();
            return nguoiNhan;
        }

        public async Task DoiTayNhanAsync(
            ChatConversation hoiThoai,
            int nguoiCu,
            int nguoiMoi,
            DateTimeOffset now,
            int actorUserId,
            string actorUserName,
            ChatAssignReason assignReason,
            ChatReleaseReason releaseReason,
            string? note = null)
        {
            hoiThoai.AssignedStaffId = nguoiMoi;
            hoiThoai.AssignedAt = now;
            // The first response is cleared so response timing restarts with the new assignee.
            hoiThoai.FirstResponseAt = null;
            hoiThoai.UpdatedTime = now;
            hoiThoai.UpdatedBy = actorUserId;
            hoiThoai.UpdatedByUserName = actorUserName ?? string.Empty;

            var moi = new ChatAssignmentChange
            {
                ConversationId = hoiThoai.Id,
                NewStaffId = nguoiMoi,
                AssignReason = assignReason,
                ReleaseReason = releaseReason,
                IsAuto = true,
                ActorUserId = actorUserId > 0 ? actorUserId : null,
                ActorUserName = actorUserName ?? string.Empty,
                Note = note
            };
            // The conversation fields are set before the journal call, so the change is applied to
            // the already-updated conversation.
            await _assignmentJournal.ApplyChangeAsync(hoiThoai, moi);

            // Both the previous and the new staff member get a scope update, since the
            // conversation leaves one list and joins the other.
            await _realtimeNotifier.ScopeChangedAsync(nguoiCu);
            await _realtimeNotifier.ScopeChangedAsync(nguoiMoi);
            await _realtimeNotifier.ConversationUpdatedAsync(hoiThoai);
        }
    }
}
