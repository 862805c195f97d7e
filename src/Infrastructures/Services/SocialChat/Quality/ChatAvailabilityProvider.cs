using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat.Quality
{
    /// <summary>
    /// Chỉ số sẵn sàng của nhân viên chat.
    ///
    /// Chỉ đọc <see cref="ChatAgentPresenceLog"/> — không đụng bảng doanh thu.
    ///
    /// Giờ không Online trong khung giờ làm việc của NHÂN VIÊN → trừ khỏi thời gian trực.
    /// Nhân viên KHÔNG có giờ làm việc riêng (theo <see cref="IChatStaffWorkingHoursProvider"/>)
    /// nhận <see cref="ChatQualityRawValue.KhongCoMau"/>. Mọi phép toán dùng
    /// <see cref="ChatWorkingHours"/> của chính nhân viên đó.
    ///
    /// ĐIỂM MÙ CÓ CHỦ Ý: bản ghi presence OPEN (ToTime/ExpiresAt = null) bị TRUNCATE về
    /// <c>window.To</c>.
    ///
    /// Mẫu = số ngày riêng biệt có bản ghi presence của nhân viên trong cửa sổ.
    /// </summary>
    public class ChatAvailabilityProvider : IChatQualityCriterionProvider
    {
        private readonly IRepository<ChatAgentPresenceLog> _presenceLogRepository;
        private readonly IChatStaffWorkingHoursProvider _staffWorkingHours;

        public ChatAvailabilityProvider(
            IRepository<ChatAgentPresenceLog> presenceLogRepository,
            IChatStaffWorkingHoursProvider staffWorkingHours)
        {
            _presenceLogRepository = presenceLogRepository;
            _staffWorkingHours = staffWorkingHours;
        }

        public string ProviderCode => "chat.availability";

        public async Task<IReadOnlyDictionary<int, ChatQualityRawValue>> GetAsync(
            IReadOnlyCollection<int> staffIds, ChatQualityWindow window)
        {
            ArgumentNullException.ThrowIfNull(staffIds);
            ArgumentNullException.ThrowIfNull(window);

            // An empty input returns an empty result before working hours are loaded.
            if (staffIds.Count == 0)
            {
                return new Dictionary<int, ChatQualityRawValue>();
            }

            // Giờ theo NHÂN VIÊN + cờ có-riêng-hay-không trong 1 lần nạp.
            var staffHours = await _staffWorkingHours.GetManyAsync(staffIds);

            var ownHours = new Dictionary<int, ChatWorkingHours>();
            foreach (var (staffId, info) in staffHours)
            {
                if (info.HasOwnWorkingHours)
                {
                    ownHours[staffId] = info.Hours;
                }
            }

            // If nobody has their own working hours, every id gets KhongCoMau and presence logs
            // are never queried.
            if (ownHours.Count == 0)
            {
                return staffIds.ToDictionary(staffId => staffId, _ => ChatQualityRawValue.KhongCoMau);
            }

            // ownHours.Keys ⊆ staffIds — không cần kéo presence của người ngoài ô.
            var staffWithOwnHours = ownHours.Keys.ToList();

            // Chỉ lấy các cột cần cho tính khả dụng; việc truncate bản ghi OPEN làm trong bộ nhớ.
            var records = await _presenceLogRepository.Query()
                .Where(l => staffWithOwnHours.Contains(l.StaffId)
                    && l.FromTime < window.To
                    && (l.ToTime == null || l.ToTime > window.From))
                .Select(l => new
                {
                    l.StaffId,
                    l.Status,
                    l.FromTime,
                    l.ToTime,
                    l.ExpiresAt,
                })
                .ToListAsync();

            var nhatKy = records;

            return staffIds.ToDictionary(staffId => staffId, staffId =>
            {
                // A staff id that was requested but has no own working hours gets KhongCoMau.
                if (!ownHours.TryGetValue(staffId, out var hours))
                {
                    return ChatQualityRawValue.KhongCoMau;
                }

                // A staff member who has working hours but no presence record in the window gets
                // KhongCoMau, not 100 percent.
                var mine = nhatKy.Where(x => x.StaffId == staffId).ToList();

                // The denominator uses the same working-hours calendar as the lost minutes. If the
                // window holds no working minutes, the result is KhongCoMau, which also avoids a
                // division by zero.
                var denominator = (decimal)hours.WorkingMinutesBetween(window.From, window.To);

                if (mine.Count == 0 || denominator <= 0m)
                {
                    return ChatQualityRawValue.KhongCoMau;
                }

                decimal lostMinutes = 0m;
                foreach (var record in mine)
                {
                    // Online records never subtract time. Every other status counts as lost time.
                    if (record.Status == ChatAgentStatus.Online)
                    {
                        continue;
                    }

                    // The record is clipped to the window before it is counted, so time outside
                    // the period never reduces availability.
                    var ketThuc = MocKetThucHieuLuc(record.ToTime, record.ExpiresAt, window.To);
                    var from = record.FromTime < window.From ? window.From : record.FromTime;
                    var to = ketThuc < window.To ? ketThuc : window.To;
                    // A record that expired before the window start, or that has zero length after
                    // clipping, is skipped.
                    if (to <= from)
                    {
                        continue;
                    }

                    // Only the minutes that fall inside this staff member's own working hours are
                    // lost. Non-online time outside those hours costs nothing.
                    lostMinutes += (decimal)hours.WorkingMinutesBetween(from, to);
                }

                // Cùng cửa sổ giờ làm việc cho cả tử số lẫn mẫu số.
                var usableMinutes = ChatQualityRules.Kep(denominator - lostMinutes, 0m, denominator);

                // MẪU = NGÀY: số ngày riêng biệt theo FromTime (kẹp về window.From).
                var mau = mine
                    .Select(x => (x.FromTime < window.From ? window.From : x.FromTime).Date)
                    .Distinct()
                    .Count();

                // For example, 480 working minutes with 120 lost gives 360 * 100 / 480 = 75.
                return new ChatQualityRawValue
                {
                    Value = ChatQualityRules.LamTron(usableMinutes * 100m / denominator),
                    Sample = mau,
                };
            });
        }

        /// <summary>
        /// Điểm mù CÓ CHỦ Ý: bản ghi OPEN bị truncate về <c>To</c>.
        /// </summary>
        public static DateTimeOffset MocKetThucHieuLuc(
            DateTimeOffset? toTime, DateTimeOffset? expiresAt, DateTimeOffset heCuaSo)
        {
            // An open record ends at the window end, and the effective end is the earlier of
            // ToTime and ExpiresAt. For example, with ToTime null, ExpiresAt 10:30 and window end
            // 12:00, the result is 10:30.
            var to = toTime ?? heCuaSo;
            var expires = expiresAt ?? heCuaSo;
            return to < expires ? to : expires;
        }
    }
}
