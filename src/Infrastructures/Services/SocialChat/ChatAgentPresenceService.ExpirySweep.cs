/*
 * Clears expired chat-agent presence for one batch. Open presence-log rows past their expiry are
 * loaded, and each distinct staff member's presence row is reset to SanSang once its own UntilTime
 * has passed. Each staff member with a presence row also gets an AutoExpired log entry. Those
 * leaving Nghi have their temporarily delegated conversations returned through TraLaiUyQuyenAsync.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class ChatAgentPresenceService : IChatAgentPresenceService
    {
        /// <summary>
        /// <para>Dọn dẹp trạng thái ca hết hạn (<c>UntilTime &lt;= now</c>): hạ về <b>Sẵn sàng</b>, xoá ghi chú và ghi nhật ký. Nếu trước đó nhân viên ở trạng thái <b>Nghỉ</b> thì trả ngay các hội thoại đang uỷ quyền tạm về cho người cũ, <b>không chờ Hangfire</b>. Mỗi lượt xét tối đa 200 dòng nhật ký quá hạn.
        /// </para>
        /// </summary>
        public async Task<ChatPresenceExpirySweepResult> QuetDonTrangThaiHetHanAsync(DateTimeOffset now)
        {
            // Only open log rows (no ToTime) whose expiry is at or before now qualify. Ordering by
            // StaffId makes the ExpirySweepLimit cap take rows in staff order.
            var het = await _presenceLogRepository.Query()
                .Where(l => l.ToTime == null && l.ExpiresAt != null && l.ExpiresAt <= now)
                .OrderBy(l => l.StaffId)
                .Take(ExpirySweepLimit)
                .ToListAsync();

            if (het.Count == 0)
            {
                // With nothing expired, every count in the result stays at its default.
                return new ChatPresenceExpirySweepResult();
            }

            var soNhanVienReset = 0;
            var soHoiThoaiTra = 0;

            // Several expired log rows for one staff member collapse into a single pass.
            foreach (var staffId in het.Select(l => l.StaffId).Distinct())
            {
                try
                {
                    var row = await _presenceRepository.Query().FirstOrDefaultAsync(p => p.StaffId == staffId);
                    if (row == null)
                    {
                        continue;
                    }

                    // Read before the reset below overwrites SelfStatus, otherwise a Nghi agent
                    // would already appear as SanSang.
                    var tuNghi = row.SelfStatus == ChatAgentStatus.Nghi;
                    // The reset depends on the presence row's own UntilTime, not on the expired
                    // log row alone, so a status extended since then is left unchanged.
                    var coNgung = row.SelfStatus != ChatAgentStatus.SanSang && row.UntilTime.HasValue && row.UntilTime.Value <= now;
                    if (coNgung)
                    {
                        row.SelfStatus = ChatAgentStatus.SanSang;
                        row.UntilTime = null;
                        row.Note = string.Empty;
                        Stamp(row, 0, SystemActorName, now);
                        await _presenceRepository.UpdateAsync(row);
                        soNhanVienReset++;
                    }

                    // Written for every staff member with a presence row, whether or not it was
                    // reset.
                    await GhiNhatKyAsync(row, ChatPresenceSource.AutoExpired, 0, "Hết hạn, hệ thống tự dọn", now);

                    if (coNgung && tuNghi)
                    {
                        soHoiThoaiTra += await TraLaiUyQuyenAsync(staffId, 0, SystemActorName, now);
                    }
                }
                catch (Exception ex)
                {
                    // A failure for one staff member is logged and the remaining staff are still
                    // processed.
                    _logger.LogError(ex, "Dọn trạng thái hết hạn của nhân viên {StaffId} thất bại — bỏ qua, lượt sau thử lại", staffId);
                }
            }

            // Nothing is logged when expired log rows were found but no status or conversation
            // changed.
            if (soNhanVienReset > 0 || soHoiThoaiTra > 0)
            {
                _logger.LogInformation("Dọn trạng thái hết hạn: {Log} dòng nhật ký quá hạn, hạ {Reset} người về Sẵn sàng, trả lại {Returned} hội thoại uỷ quyền tạm", het.Count, soNhanVienReset, soHoiThoaiTra);
            }

            return new ChatPresenceExpirySweepResult
            {
                ExpiredLogCount = het.Count,
                ResetCount = soNhanVienReset,
                ReturnedConversationCount = soHoiThoaiTra
            };
        }
    }
}
