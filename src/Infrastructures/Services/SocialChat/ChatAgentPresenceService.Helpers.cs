/*
 * Helpers for the chat agent presence service. A smart-table filter becomes a local-day range, a
 * channel and a keyword, and a query lists the staff who are still active in chat channels.
 * Working-hours settings become a Vietnamese summary text and a display item with hh:mm strings
 * and day codes. Small utilities round minutes from a status-duration table, truncate text, build
 * failed results and set the update audit fields on a presence record.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class ChatAgentPresenceService : IChatAgentPresenceService
    {
        // =========================================================================
        // Lịch sử trạng thái
        // =========================================================================
        private static (DateTimeOffset from, DateTimeOffset to, int chiKenh, string keyword)
            DocBoLoc(SmartTableParam param, DateTimeOffset now, TimeSpan offset)
        {
            // Dates are taken in the caller's offset, so the default day is today's local calendar
            // day rather than the UTC day.
            var localNow = now.ToOffset(offset);
            var fromDate = localNow.Date;
            DateTime? toDate = null;
            // Zero means no channel filter; LayNhanVienChatAsync only narrows by channel when the
            // value is above zero.
            var chiKenh = 0;
            var keyword = string.Empty;

            if (param?.Search?.PredicateObject != null)
            {
                // The predicate members are bound at runtime, so each one is null-checked before
                // it is converted into a typed local.
                dynamic p = param.Search.PredicateObject;
                if (p.FromDate != null)
                {
                    DateTime ngay = p.FromDate;
                    fromDate = ngay.Date;
                }
                if (p.ToDate != null)
                {
                    DateTime ngay = p.ToDate;
                    toDate = ngay.Date;
                }
                if (p.ChatChannelId != null)
                {
                    int kenh = p.ChatChannelId;
                    chiKenh = kenh;
                }
                if (p.Keyword != null)
                {
                    string tuKhoa = p.Keyword;
                    keyword = tuKhoa ?? string.Empty;
                }
            }

            // Without a ToDate the range covers one day, and a ToDate earlier than FromDate is
            // raised to FromDate.
            var den = toDate ?? fromDate;
            if (den < fromDate)
                den = fromDate;

            // The end bound is exclusive: midnight after the last day. For example, days D to D+2
            // give D 00:00 up to D+3 00:00, both in the given offset.
            return (
                new DateTimeOffset(fromDate, offset),
                new DateTimeOffset(den.AddDays(1), offset),
                chiKenh,
                keyword
            );
        }

        private async Task<List<int>> LayNhanVienChatAsync(int chiKenh)
        {
            // Only staff who are active and have not left are counted.
            var q = _channelStaffRepository.Query()
                .Where(s => s.IsActive && s.LeftAt == null);

            if (chiKenh > 0)
                q = q.Where(s => s.ChatChannelId == chiKenh);

            // Distinct matters when no channel filter is set, because one staff member can belong
            // to several channels.
            return await q
                .Select(s => s.StaffId)
                .Distinct()
                .ToListAsync();
        }

        // =========================================================================
        // Giờ làm
        // =========================================================================
        private static string MoTaGioLam(ChatWorkingHours gio)
        {
            // An end-of-day shift that starts at 00:00 reads as the whole day, and one with a
            // later start reads as running to the end of the day. Otherwise the text is a range
            // such as "08:00–17:30".
            var ketThuc = gio.EndsAtEndOfDay
                ? gio.Start == TimeSpan.Zero
                    ? "Cả ngày"
                    : "Từ " + HienGio(gio.Start) + " đến hết ngày"
                : HienGio(gio.Start) + "–" + HienGio(gio.End);

            var moTa = ketThuc + ", " + MoTaNgayLam(gio.WorkingDays);

            // The break text is added only when both break bounds are set, and its wording follows
            // the break's own end-of-day flag.
            if (gio.BreakStart is TimeSpan diBreakStart && gio.BreakEnd is TimeSpan diBreakEnd)
            {
                moTa += gio.BreakEndsAtEndOfDay
                    ? ", nghỉ từ " + HienGio(diBreakStart) + " đến hết ngày"
                    : ", nghỉ trưa " + HienGio(diBreakStart) + "–" + HienGio(diBreakEnd);
            }

            return moTa;
        }

        private static ChatWorkingHoursItem ToWorkingHoursItem(ChatWorkingHours gio)
        {
            // An end-of-day flag is shown as ChatWorkingHours.EndOfDayInput in place of the stored
            // End, and the break end follows the same rule. Days become codes sorted ascending, so
            // Monday (2) comes first and Sunday (8) comes last.
            return new ChatWorkingHoursItem
            {
                WorkStart = HienGio(gio.Start),
                WorkEnd = HienGio(gio.EndsAtEndOfDay ? ChatWorkingHours.EndOfDayInput : gio.End),
                BreakStart = gio.BreakStart is TimeSpan hienBreakStart ? HienGio(hienBreakStart) : null,
                BreakEnd = gio.BreakEnd is TimeSpan hienBreakEnd
                    ? HienGio(gio.BreakEndsAtEndOfDay ? ChatWorkingHours.EndOfDayInput : hienBreakEnd)
                    : null,
                WorkingDays = gio.WorkingDays
                    .Select(MaNgay)
                    .OrderBy(so => so)
                    .ToArray(),
            };
        }

        /// <summary>
        /// Formats with two-digit hours and minutes in invariant culture, so 8 hours 30 minutes
        /// becomes "08:30".
        /// </summary>
        private static string HienGio(TimeSpan gio)
            => gio.ToString(@"hh\:mm", CultureInfo.InvariantCulture);

        /// <summary>
        /// Week order that starts on Monday.
        /// </summary>
        private static readonly DayOfWeek[] ThuTuNgay =
        {
            DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
            DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
        };

        /// <summary>
        /// Vietnamese display name for each day of the week.
        /// </summary>
        private static readonly Dictionary<DayOfWeek, string> TenNgay = new Dictionary<DayOfWeek, string>
        {
            [DayOfWeek.Monday] = "Thứ Hai",
            [DayOfWeek.Tuesday] = "Thứ Ba",
            [DayOfWeek.Wednesday] = "Thứ Tư",
            [DayOfWeek.Thursday] = "Thứ Năm",
            [DayOfWeek.Friday] = "Thứ Sáu",
            [DayOfWeek.Saturday] = "Thứ Bảy",
            [DayOfWeek.Sunday] = "Chủ Nhật",
        };

        /// <summary>
        /// Monday maps to 2 and Saturday to 7, and Sunday is placed last as 8. For example,
        /// Wednesday (3) gives 4.
        /// </summary>
        private static int MaNgay(DayOfWeek ngay)
            => ngay == DayOfWeek.Sunday ? 8 : (int)ngay + 1;

        // =========================================================================
        // Tiện ích
        // =========================================================================
        private static int Phut(IReadOnlyDictionary<ChatAgentStatus, TimeSpan> bang, ChatAgentStatus status)
            => bang.TryGetValue(status, out var t) ? (int)Math.Round(t.TotalMinutes) : 0;

        /// <summary>
        /// Null or empty input gives an empty string, and longer text is cut to max characters. For
        /// example, "abcdef" with max 3 gives "abc".
        /// </summary>
        private static string Cat(string value, int max)
            => string.IsNullOrEmpty(value)
                ? string.Empty
                : value.Length > max ? value.Substring(0, max) : value;

        /// <summary>
        /// Wraps a message in a BaseResult that is marked as failed.
        /// </summary>
        private static BaseResult Failed(string message) => new BaseResult
        {
            Result = Result.Failed,
            Message = message,
        };

        /// <summary>
        /// Only sets the audit fields in memory and does not save them. A null user name is stored
        /// as an empty string.
        /// </summary>
        private static void Stamp(ChatAgentPresence presence, int actorUserId,
            string actorUserName, DateTimeOffset now)
        {
            presence.UpdatedTime = now;
            presence.UpdatedBy = actorUserId;
            presence.UpdatedByUserName = actorUserName ?? string.Empty;
        }
    }
}
