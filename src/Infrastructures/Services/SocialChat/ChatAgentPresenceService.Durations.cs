/*
 * Builds one page of a per-staff report: minutes spent in each presence status inside a time
 * window, the current effective status, any personal working hours, and the count of open
 * conversations. Filters come from the SmartTable parameters. The staff list is narrowed to the
 * caller's managed set and to a name/phone keyword, then sorted and paged before any presence log
 * is read. Only logs that overlap the window for the staff on the page are loaded, grouped per
 * staff, and passed to ChatPresenceDurations.Build with the window bounds and the current time.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// <para><b>Đọc log presence thành thời gian theo trạng thái.</b></para>
/// <para><b>Tổng hợp</b> do <c>ChatPresenceDurations</c>: giao với cửa sổ xem.</para>
/// </summary>
public partial class ChatAgentPresenceService : IChatAgentPresenceService
{
    public async Task<SmartTableResult<ChatPresenceDurationItem>> LayThoiGianAsync(SmartTableParam param, int currentUserId)
    {
        var now = DateTimeHelper.CurrentTime();

        var gioLam = await _settings.GetWorkingHoursAsync();

        var (tu, den, chiKenh, tuKhoa) = DocBoLoc(param, now, gioLam.Offset);

        var nhanVienIds = await LayNhanVienChatAsync(chiKenh);
        var quanLy  = await NhanVienQuanLyDuocAsync(currentUserId);
        // A null result applies no restriction; otherwise the list is intersected while keeping
        // its existing order.
        if (quanLy is not null)
            nhanVienIds = [.. nhanVienIds.Where(quanLy.Contains)];
        // If no staff remain after scoping, an empty result is returned before names or logs are
        // queried.
        if (nhanVienIds.Count == 0)
            return new SmartTableResult<ChatPresenceDurationItem>
            {
                Items         = [],
                TotalRecord   = 0,
                NumberOfPages = 0
            };
        var ten = await _staffDirectory.GetNamesAsync(nhanVienIds.Select(id => (int?)id));

        // Bộ lọc "chứa" so 1 lần (ASCII-sep ghép tên+SĐT)
        if (!string.IsNullOrWhiteSpace(tuKhoa))
        {
            var chuan = tuKhoa.Trim().ToLowerInvariant();
            // The name and phone are joined with the \x1f separator, so a keyword cannot match
            // across the join. For example, name "an" with phone "0901" becomes "an\x1f0901",
            // which does not contain "an09". Both sides are compared in lowercase.
            nhanVienIds = [.. nhanVienIds.Where(id
                => $"{(ten.GetValueOrDefault(id) ?? string.Empty).ToLowerInvariant()}\x1f{(PhoneOf(id) ?? string.Empty).ToLowerInvariant()}".Contains(chuan))];
        }
        // The total is counted after filtering but before paging, so the pager sees every match
        // and not just the current page.
        var tongTim = nhanVienIds.Count;   // 🟡 BT-NE-3: thước cho pager (filter xong, phân trang trước)

        // Phân trang đồng nhất Inbox/KPI: 25/trang, tối đa 200, HỢP LỆ hoá
        var kichThuoc = param?.Pagination?.PageSize  is > 0 ? param.Pagination.PageSize  : 25;
        var trang     = param?.Pagination?.PageIndex is > 0 ? param.Pagination.PageIndex : 1;
        if (kichThuoc > MaxReportStaff) kichThuoc = MaxReportStaff;

        // Sorting by name ignores case, and ties are broken by id so pages stay stable. For
        // example, page 3 with size 25 skips 50 ids.
        nhanVienIds = [.. nhanVienIds.OrderBy(id => ten.GetValueOrDefault(id) ?? string.Empty, StringComparer.OrdinalIgnoreCase).ThenBy(id => id).Skip((trang - 1) * kichThuoc).Take(kichThuoc)];

        // A page past the end still reports the total. For example, 147 matches at 25 per page
        // gives 6 pages.
        if (nhanVienIds.Count == 0)
            return new SmartTableResult<ChatPresenceDurationItem>
            {
                Items         = [],
                TotalRecord   = tongTim,   // 🟡 BT-NE-3: "147 tìm / trang trống", không phải "Không có (0)"
                NumberOfPages = (int)Math.Ceiling(tongTim / (double)kichThuoc)
            };

        var nguon  = _presenceLogRepository.Query();
        // A log overlaps the window when it starts before den and either is still open (null
        // ToTime) or ends after tu.
        var logs   = await nguon.Where(l => nhanVienIds.Contains(l.StaffId) && l.FromTime < den && (l.ToTime == null || l.ToTime > tu))
                                .Select(l => new { l.StaffId, l.Status, l.FromTime, l.ToTime, l.ExpiresAt })
                                .ToListAsync();

        var hieuLuc = await _availabilityResolver.GetEffectiveStatusesAsync(nhanVienIds, now);

        var gioLamRieng = await _availabilityResolver.GetWorkingHoursManyAsync(nhanVienIds);

        // Counts each staff member's assigned conversations that are not Resolved; staff with no
        // such conversations are missing from the dictionary and show 0.
        var trenStaff = await _conversationRepository.Query()
            .Where(c => c.AssignedStaffId != null && nhanVienIds.Contains(c.AssignedStaffId!.Value) && c.Status != ChatConversationStatus.Resolved)
            .GroupBy(c => c.AssignedStaffId!.Value)
            .Select(g => new { StaffId = g.Key, So = g.Count() })
            .ToDictionaryAsync(x => x.StaffId, x => x.So);

        var spanTheoNhanVien = logs.GroupBy(l => l.StaffId)
            .ToDictionary(g => g.Key, g => g.Select(l => new ChatPresenceSpan(l.Status, l.FromTime, l.ToTime, l.ExpiresAt)).ToList());
        var kq = new List<ChatPresenceDurationItem>();
        foreach (var id in nhanVienIds)
        {
            // Staff with no overlapping logs get an empty span list, so Build still runs for them.
            var spans = spanTheoNhanVien.TryGetValue(id, out var s) ? s : new List<ChatPresenceSpan>();
            var phut  = ChatPresenceDurations.Build(spans, tu, den, now);
            // Staff without a resolved status are shown as Available.
            var hl    = hieuLuc.TryGetValue(id, out var v) ? v : ChatAgentStatus.Available;
            var coGioRieng = gioLamRieng.TryGetValue(id, out var sc) && sc.HasOwnWorkingHours;
            kq.Add(new ChatPresenceDurationItem
            {
                StaffId              = id,
                StaffName            = ten.TryGetValue(id, out var n) ? n : string.Empty,
                EffectiveStatus      = hl,
                EffectiveStatusStr   = EnumHelper.GetDescription(hl),
                HasOwnWorkingHours   = coGioRieng,
                // Trống khi dùng ca toàn cục
                WorkingHoursText     = coGioRieng ? MoTaGioLam(sc.Hours) : string.Empty,
                AvailableMinutes     = Phut(phut, ChatAgentStatus.Available),
                BusyMinutes          = Phut(phut, ChatAgentStatus.Busy),
                AwayMinutes          = Phut(phut, ChatAgentStatus.Away),
                OnLeaveMinutes       = Phut(phut, ChatAgentStatus.OnLeave),
                SuspendedMinutes     = Phut(phut, ChatAgentStatus.Suspended),
                LoggedMinutes        = phut.Values.Sum(v => (int)Math.Round(v.TotalMinutes)),
                OpenConversationCount= trenStaff.TryGetValue(id, out var so) ? so : 0,
            });
        }

        return new SmartTableResult<ChatPresenceDurationItem>
        {
            Items         = kq,
            TotalRecord   = tongTim,
            NumberOfPages = (int)Math.Ceiling(tongTim / (double)kichThuoc)
        };
    }
}
