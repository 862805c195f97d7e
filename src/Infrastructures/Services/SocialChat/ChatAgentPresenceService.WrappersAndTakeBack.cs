using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public partial class ChatAgentPresenceService : IChatAgentPresenceService
{
    public Task<SmartTableResult<ChatPresenceDurationItem>> SearchDurationsAsync(SmartTableParam param, int currentUserId)
        => LayThoiGianAsync(param, currentUserId);

    public Task<ChatPresenceExpirySweepResult> SweepExpiredStatusesAsync(DateTimeOffset now)
        => QuetDonTrangThaiHetHanAsync(now);

    /// <summary>Ghi một dòng nhật ký trạng thái (xem <see cref="SetPresenceAsync"/>).</summary>
    private Task GhiNhatKyAsync(ChatAgentPresence presence, ChatPresenceSource source, int actorUserId, string note, DateTimeOffset now)
        => SetPresenceAsync(presence, now, actorUserId, source, note);

    /// <summary>Người nhận trong một kênh (xem <see cref="PickChannelReceiverAsync"/>); 0 là không ai nhận được.</summary>
    private Task<int> ChonNguoiNhanAsync(int chatChannelId, int fromStaffId, int toStaffId, int loaiTru, DateTimeOffset now)
        => PickChannelReceiverAsync(fromStaffId, toStaffId, chatChannelId, now, loaiTru);

    private Task DoiNguoiPhuTrachAsync(ChatConversation hoiThoai, int nguoiCu, int nguoiMoi, int actorUserId, string actorUserName,
        string note, DateTimeOffset now, ChatAssignReason assignReason, ChatReleaseReason releaseReason)
        => DoiTayNhanAsync(hoiThoai, nguoiCu, nguoiMoi, now, actorUserId, actorUserName, assignReason, releaseReason, note);

    /// <summary>
    /// Người nghỉ quay lại: nhận lại các hội thoại đã uỷ quyền tạm (<see cref="ChatReleaseReason.Delegated"/>)
    /// mà người giữ hộ vẫn đang giữ. Trả về số hội thoại nhận lại.
    /// </summary>
    private async Task<int> TraLaiUyQuyenAsync(int staffId, int actorUserId, string actorUserName, DateTimeOffset now)
    {
        if (staffId <= 0) return 0;

        var daUyQuyen = await _assignmentRepository.Query()
            .Where(a => a.StaffId == staffId && a.ReleasedAt != null && a.ReleaseReason == ChatReleaseReason.Delegated)
            .Select(a => a.ConversationId).Distinct()
            .ToListAsync();
        if (daUyQuyen.Count == 0) return 0;

        var lichSu = await _assignmentRepository.Query()
            .Where(a => daUyQuyen.Contains(a.ConversationId))
            .Select(a => new { a.ConversationId, a.StaffId, a.AssignedAt, a.ReleasedAt, a.AssignReason, a.ReleaseReason })
            .ToListAsync();
        var dangGiuHoIds = new List<int>();
        foreach (var grp in lichSu.GroupBy(a => a.ConversationId))
        {
            var dangMo = grp.Where(a => a.ReleasedAt == null).ToList();
            // Only a single open delegated hold by someone else is handed back.
            if (dangMo.Count != 1 || dangMo[0].AssignReason != ChatAssignReason.Delegated || dangMo[0].StaffId == staffId) continue;
            // The hold must have replaced this staff member's own delegated release.
            var truoc = grp.Where(a => a.ReleasedAt != null && a.ReleasedAt <= dangMo[0].AssignedAt)
                .OrderByDescending(a => a.ReleasedAt).ThenByDescending(a => a.AssignedAt).FirstOrDefault();
            if (truoc is null || truoc.StaffId != staffId || truoc.ReleaseReason != ChatReleaseReason.Delegated) continue;
            dangGiuHoIds.Add(grp.Key);
        }
        if (dangGiuHoIds.Count == 0) return 0;

        var hoiThoais = await _conversationRepository.Query()
            .Where(c => dangGiuHoIds.Contains(c.Id)
                     && c.AssignedStaffId != null
                     && c.AssignedStaffId != staffId
                     && c.Status != ChatConversationStatus.Closed)
            .ToListAsync();

        var soNhanLai = 0;
        foreach (var hoiThoai in hoiThoais.OrderBy(c => c.Id))
        {
            // A channel the returning staff member may no longer take is left with the holder.
            if (!await _channelStaffService.IsAssignableToChannelAsync(hoiThoai.ChatChannelId, staffId))
                continue;

            await DoiNguoiPhuTrachAsync(hoiThoai, hoiThoai.AssignedStaffId!.Value, staffId, actorUserId, actorUserName,
                "Người phụ trách hết nghỉ, nhận lại hội thoại đã uỷ quyền tạm", now,
                ChatAssignReason.NhanLai_NguoiPhuTrachDiLamLai, ChatReleaseReason.DiChuyen_DaXuLy);
            soNhanLai++;
        }

        return soNhanLai;
    }

    /// <summary>Ngày làm theo thứ tự Thứ Hai → Chủ Nhật, ví dụ "Thứ Hai, Thứ Ba"; đủ bảy ngày là "cả tuần".</summary>
    private static string MoTaNgayLam(IReadOnlyCollection<DayOfWeek> ngayLam)
    {
        if (ngayLam == null || ngayLam.Count == 0) return "không có ngày làm";
        if (ThuTuNgay.All(ngayLam.Contains)) return "cả tuần";
        return string.Join(", ", ThuTuNgay.Where(ngayLam.Contains).Select(ngay => TenNgay[ngay]));
    }

    private Dictionary<int, string?>? _soDienThoai;

    /// <summary>
    /// Số điện thoại của nhân viên chat, để tìm theo tên hoặc số. Nạp một lần cho mọi nhân viên
    /// đang trong kênh chat, trong vòng đời của service.
    /// </summary>
    private string? PhoneOf(int staffId)
    {
        if (_soDienThoai == null)
        {
            var nhanVien = _channelStaffRepository.Query()
                .Where(s => s.IsActive && s.LeftAt == null)
                .Select(s => s.StaffId)
                .Distinct()
                .ToList();
            _soDienThoai = _userRepository.Query()
                .Where(u => nhanVien.Contains(u.Id))
                .Select(u => new { u.Id, u.PhoneNumber })
                .ToList()
                .ToDictionary(u => u.Id, u => u.PhoneNumber);
        }
        return _soDienThoai.TryGetValue(staffId, out var so) ? so : null;
    }
}
