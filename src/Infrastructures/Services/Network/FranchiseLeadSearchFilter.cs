/*
 * Turns the search part of a smart-table request into a typed set of franchise lead criteria, then
 * narrows and orders an IQueryable of leads with them. From reads each predicate key through the
 * Token, String, Int, Bool and Date helpers, which ignore key case. A value that does not parse,
 * or falls outside its enum or range, becomes no filter rather than an error. Apply adds one Where
 * per criterion that is set, and turns calendar dates into half-open ranges starting at midnight
 * UTC+7. The portal-seen filters and the portal-seen sort need a FranchiseLeadPortalVisits and
 * throw InvalidOperationException without one.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed class FranchiseLeadSearchFilter
    {
        /// <summary>
        /// Fixed +7 hour offset with no daylight saving. Every day boundary in Apply and every date
        /// conversion in Date uses midnight at this offset.
        /// </summary>
        private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);
        /// <summary>
        /// Matches an "NQ" prefix in any case, optional leading zeros, then 1 to 9 captured digits.
        /// For example, "nq00042" captures "42". Nine digits always fit in an int, so the TryParse
        /// in Apply succeeds for every match.
        /// </summary>
        private static readonly Regex CodeRegex = new Regex(@"^NQ0*(\d{1,9})$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The whole keyword must be digits. Signs, spaces and separators fail this pattern and
        /// fall through to the general text search.
        /// </summary>
        private static readonly Regex DigitsRegex = new Regex(@"^\d+$", RegexOptions.Compiled);

        public string Keyword { get; init; }
        public FranchiseLeadStatus? Status { get; init; }
        public string ProvinceCode { get; init; }
        /// <summary>
        /// 0 is a valid value here and means "unassigned" in Apply. Only negative input is dropped
        /// by From.
        /// </summary>
        public int? PicId { get; init; }
        public FranchiseLeadChannel? Channel { get; init; }
        public DateTime? FromDate { get; init; }
        public DateTime? ToDate { get; init; }
        public DateTime? UpdatedFromDate { get; init; }
        public DateTime? UpdatedToDate { get; init; }
        public DateTime? PortalSeenFromDate { get; init; }
        public DateTime? PortalSeenToDate { get; init; }
        /// <summary>
        /// Idle bounds in days, each kept only when non-negative, and passed as they are to
        /// FranchiseLeadBacklog.WhereIdle.
        /// </summary>
        public int? IdleMinDays { get; init; }
        public int? IdleMaxDays { get; init; }
        public bool OpenOnly { get; init; }
        public DateTime? AppointmentFromDate { get; init; }
        public DateTime? AppointmentToDate { get; init; }
        public bool AppointmentOverdue { get; init; }
        public bool AppointmentMissing { get; init; }

        /// <summary>
        /// A null param, Search or PredicateObject gives an empty filter that Apply returns
        /// unchanged. Enum values are checked with Enum.IsDefined, so a status number that is not
        /// defined becomes null and filters nothing.
        /// </summary>
        public static FranchiseLeadSearchFilter From(SmartTableParam param)
        {
            var predicate = param?.Search?.PredicateObject;
            if (predicate == null) return new FranchiseLeadSearchFilter();

            return new FranchiseLeadSearchFilter
            {
                Keyword = String(predicate, "globalSearch"),
                Status = Int(predicate, "status") is int status && Enum.IsDefined(typeof(FranchiseLeadStatus), status)
                    ? (FranchiseLeadStatus)status
                    : null,
                ProvinceCode = String(predicate, "provinceCode"),
                PicId = Int(predicate, "picId") is int picId && picId >= 0 ? picId : null,
                Channel = Int(predicate, "channel") is int channel && Enum.IsDefined(typeof(FranchiseLeadChannel), channel)
                    ? (FranchiseLeadChannel)channel
                    : null,
                FromDate = Date(predicate, "fromDate"),
                ToDate = Date(predicate, "toDate"),
                UpdatedFromDate = Date(predicate, "updatedFromDate"),
                UpdatedToDate = Date(predicate, "updatedToDate"),
                PortalSeenFromDate = Date(predicate, "portalSeenFromDate"),
                PortalSeenToDate = Date(predicate, "portalSeenToDate"),
                IdleMinDays = Int(predicate, "idleMinDays") is int idleMinDays && idleMinDays >= 0 ? idleMinDays : null,
                IdleMaxDays = Int(predicate, "idleMaxDays") is int idleMaxDays && idleMaxDays >= 0 ? idleMaxDays : null,
                OpenOnly = Bool(predicate, "openOnly"),
                AppointmentFromDate = Date(predicate, "appointmentFromDate"),
                AppointmentToDate = Date(predicate, "appointmentToDate"),
                AppointmentOverdue = Bool(predicate, "appointmentOverdue"),
                AppointmentMissing = Bool(predicate, "appointmentMissing"),
            };
        }

        public IQueryable<FranchiseLead> Apply(IQueryable<FranchiseLead> query, DateTimeOffset? now = null, FranchiseLeadPortalVisits portal = null)
        {
            if (!string.IsNullOrEmpty(Keyword))
            {
                // The keyword picks one of three searches. A lead code searches by id; all digits
                // searches only the phone substring; any other text searches name, phone or a
                // non-null area.
                var keyword = Keyword;
                var codeMatch = CodeRegex.Match(keyword);
                // "NQ0105" yields 105 and matches a lead whose Id or LegacyLeadId is 105, so codes
                // of older leads still resolve.
                if (codeMatch.Success && int.TryParse(codeMatch.Groups[1].Value, out var id))
                    query = query.Where(x => x.Id == id || x.LegacyLeadId == id);
                else if (DigitsRegex.IsMatch(keyword))
                    query = query.Where(x => x.PhoneNumber.Contains(keyword));
                else
                    query = query.Where(x => x.FullName.Contains(keyword) || x.PhoneNumber.Contains(keyword)
                                             || (x.Area != null && x.Area.Contains(keyword)));
            }
            if (Status.HasValue)
            {
                var status = Status.Value;
                query = query.Where(x => x.Status == status);
            }
            if (!string.IsNullOrEmpty(ProvinceCode))
                query = FranchiseLeadBacklog.WhereProvince(query, ProvinceCode);
            if (OpenOnly)
                query = FranchiseLeadBacklog.WhereOpen(query);
            if (PicId.HasValue)
            {
                var pic = PicId.Value;
                // PicId 0 selects leads with no PIC (PicId null); any positive value must equal
                // PicId exactly.
                query = pic == 0 ? query.Where(x => x.PicId == null) : query.Where(x => x.PicId == pic);
            }
            if (Channel.HasValue)
            {
                var channel = Channel.Value;
                query = query.Where(x => x.Channel == channel);
            }
            if (FromDate.HasValue)
            {
                // Inclusive lower bound: midnight at the start of the chosen day at +07:00.
                var from = new DateTimeOffset(FromDate.Value.Date, VietnamOffset);
                query = query.Where(x => x.CreatedTime >= from);
            }
            if (ToDate.HasValue)
            {
                // Exclusive upper bound at the next midnight, so a ToDate of day D keeps records
                // created at any time on D, including its last minutes.
                var toExclusive = new DateTimeOffset(ToDate.Value.Date.AddDays(1), VietnamOffset);
                query = query.Where(x => x.CreatedTime < toExclusive);
            }
            if (UpdatedFromDate.HasValue)
            {
                var from = new DateTimeOffset(UpdatedFromDate.Value.Date, VietnamOffset);
                query = query.Where(x => x.UpdatedTime >= from);
            }
            if (UpdatedToDate.HasValue)
            {
                var toExclusive = new DateTimeOffset(UpdatedToDate.Value.Date.AddDays(1), VietnamOffset);
                query = query.Where(x => x.UpdatedTime < toExclusive);
            }
            if (PortalSeenFromDate.HasValue || PortalSeenToDate.HasValue)
            {
                // Portal-seen filtering cannot run without a visit source, so it throws instead of
                // silently ignoring the date range.
                var visits = portal ?? throw new InvalidOperationException(
                    "Bộ lọc ngày khách vào xem cổng (portalSeenFromDate/portalSeenToDate) cần nguồn phiên cổng — truyền FranchiseLeadPortalVisits vào Apply.");
                if (PortalSeenFromDate.HasValue)
                    query = visits.WhereLastSeenFrom(query, new DateTimeOffset(PortalSeenFromDate.Value.Date, VietnamOffset));
                if (PortalSeenToDate.HasValue)
                    query = visits.WhereLastSeenBefore(query,
                        new DateTimeOffset(PortalSeenToDate.Value.Date.AddDays(1), VietnamOffset));
            }
            // Both bounds go to WhereIdle together, with either one possibly null. The supplied
            // now is used so callers and tests can fix the reference time.
            if (IdleMinDays.HasValue || IdleMaxDays.HasValue)
                query = FranchiseLeadBacklog.WhereIdle(query, IdleMinDays, IdleMaxDays, now ?? DateTimeOffset.Now);
            if (AppointmentFromDate.HasValue)
            {
                var from = new DateTimeOffset(AppointmentFromDate.Value.Date, VietnamOffset);
                query = query.Where(x => x.AppointmentAt >= from);
            }
            if (AppointmentToDate.HasValue)
            {
                var toExclusive = new DateTimeOffset(AppointmentToDate.Value.Date.AddDays(1), VietnamOffset);
                query = query.Where(x => x.AppointmentAt < toExclusive);
            }
            // Only leads still in Appointment status with a time before now count as overdue. A
            // null AppointmentAt fails the comparison, so those leads are left to the
            // AppointmentMissing filter.
            if (AppointmentOverdue)
            {
                var at = now ?? DateTimeOffset.Now;
                query = query.Where(x => x.Status == FranchiseLeadStatus.Appointment && x.AppointmentAt < at);
            }
            if (AppointmentMissing)
                query = query.Where(x => x.Status == FranchiseLeadStatus.Appointment && x.AppointmentAt == null);
            return query;
        }

        /// <summary>
        /// Reverse defaults to true, so a request without sort information sorts descending. The
        /// predicate is matched in lowercase, and most keys add Id in the same direction as a
        /// tie-breaker so that row order is stable across pages.
        /// </summary>
        public static IQueryable<FranchiseLead> Sort(IQueryable<FranchiseLead> query, SmartTableParam param,
            FranchiseLeadPortalVisits portal = null)
        {
            var reverse = param?.Sort?.Reverse ?? true;
            var predicate = (param?.Sort?.Predicate ?? string.Empty).ToLowerInvariant();
            // For appointmentat, ordering first by "AppointmentAt == null" puts false before true,
            // so leads without an appointment come last in both directions. An empty or unknown
            // key always sorts by newest CreatedTime, whatever the reverse flag says.
            return predicate switch
            {
                "id" or "code" => reverse ? query.OrderByDescending(x => x.Id) : query.OrderBy(x => x.Id),
                "portallastseenat" => (portal ?? throw new InvalidOperationException(
                        "Sắp theo lần khách vào xem cổng (portallastseenat) cần nguồn phiên cổng — truyền FranchiseLeadPortalVisits vào Sort."))
                    .OrderByLastSeen(query, reverse),
                "fullname" => reverse
                    ? query.OrderByDescending(x => x.FullName).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.FullName).ThenBy(x => x.Id),
                "status" => reverse
                    ? query.OrderByDescending(x => x.Status).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.Status).ThenBy(x => x.Id),
                "provincename" => reverse
                    ? query.OrderByDescending(x => x.ProvinceName).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.ProvinceName).ThenBy(x => x.Id),
                "picusername" => reverse
                    ? query.OrderByDescending(x => x.PicUserName).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.PicUserName).ThenBy(x => x.Id),
                "createdtime" => reverse
                    ? query.OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.CreatedTime).ThenBy(x => x.Id),
                "updatedtime" => reverse
                    ? query.OrderByDescending(x => x.UpdatedTime).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.UpdatedTime).ThenBy(x => x.Id),
                "appointmentat" => reverse
                    ? query.OrderBy(x => x.AppointmentAt == null).ThenByDescending(x => x.AppointmentAt)
                        .ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.AppointmentAt == null).ThenBy(x => x.AppointmentAt).ThenBy(x => x.Id),
                _ => query.OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id),
            };
        }

        /// <summary>
        /// The key lookup ignores case, and a JSON null is returned as null, so callers treat an
        /// explicit null the same as a missing key.
        /// </summary>
        internal static JToken Token(JObject o, string key)
        {
            var token = o.GetValue(key, StringComparison.OrdinalIgnoreCase);
            return token == null || token.Type == JTokenType.Null ? null : token;
        }

        /// <summary>
        /// The value is trimmed, and empty or whitespace-only text becomes null, so a blank search
        /// box applies no filter.
        /// </summary>
        internal static string String(JObject o, string key)
        {
            var value = Token(o, key)?.ToString().Trim();
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// The token text is parsed with the invariant culture and integer style, which allows
        /// surrounding whitespace and a sign. A JSON number and a numeric string such as "12" both
        /// work, while "3.5" or "abc" give null.
        /// </summary>
        internal static int? Int(JObject o, string key)
        {
            return int.TryParse(Token(o, key)?.ToString(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        /// <summary>
        /// A JSON boolean is read directly, and other tokens count as true only when their text
        /// parses as true ("true" or "True"). A missing key, null or unparseable text gives false.
        /// </summary>
        internal static bool Bool(JObject o, string key)
        {
            var token = Token(o, key);
            return token != null
                   && (token.Type == JTokenType.Boolean ? token.Value<bool>()
                       : bool.TryParse(token.ToString(), out var value) && value);
        }

        /// <summary>
        /// Date tokens already parsed by the JSON reader are converted to their calendar day at
        /// +07:00. Text is tried first as an exact yyyy-MM-dd date, then as a general date keeping
        /// its kind. For example, a UTC time of 20:00 on day D becomes day D+1.
        /// </summary>
        internal static DateTime? Date(JObject o, string key)
        {
            var token = Token(o, key);

            if (token is JValue valued && valued.Type == JTokenType.Date)
            {
                switch (valued.Value)
                {
                    case DateTimeOffset offset:
                        return offset.ToOffset(VietnamOffset).Date;
                    case DateTime dateTime:
                        return VietnamDate(dateTime);
                    default:
                        // A date token holding any other value type gives no date.
                        return null;
                }
            }

            var text = token?.ToString();
            // A plain date string is taken as the intended calendar day, with no offset shift.
            if (DateTime.TryParseExact(text, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var exact))
                return exact;
            // Null or unparseable text makes TryParse fail and gives null. Text with a Z or an
            // offset comes back as Utc or Local and is shifted by VietnamDate.
            return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var value)
                ? VietnamDate(value) : null;
        }

        /// <summary>
        /// Utc values are shifted by +7 hours and Local values are converted from the machine's
        /// zone to +07:00 before the date is taken. Unspecified values keep their own date, on the
        /// assumption that they are already local calendar values.
        /// </summary>
        private static DateTime VietnamDate(DateTime value)
        {
            return value.Kind switch
            {
                DateTimeKind.Utc => new DateTimeOffset(value, TimeSpan.Zero).ToOffset(VietnamOffset).Date,
                DateTimeKind.Local => new DateTimeOffset(value).ToOffset(VietnamOffset).Date,
                _ => value.Date,
            };
        }
    }
}
