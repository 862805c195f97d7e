using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

// Shared building blocks for the agency tracking reporting layer: VN-day ranges,
// raw-event rollups and daily-aggregate filters.
public static class AgencyWebEventQueries
{
    public const int AggregateWindowDays = 3;

    // A date range reaching further back than this cutoff contributes no raw counts.
    public const int RawRetentionMonths = 13;

    /// <summary>
    /// This label covers null, blank and unparseable sources, so all of them land in one bucket.
    /// </summary>
    public const string DirectSource = "(trực tiếp)";

    /// <summary>
    /// The result has Unspecified kind so that passing it to DayRange keeps it as a Vietnam
    /// calendar date.
    /// </summary>
    public static DateTime TodayVn(DateTimeOffset now) =>
        DateTime.SpecifyKind(TimeZoneInfo.ConvertTime(now, AgencyOpenStateCalculator.VietnamTimeZone).Date, DateTimeKind.Unspecified);

    public static (DateTimeOffset From, DateTimeOffset ToExclusive) DayRange(DateTime vnDate)
    {
        // The Unspecified kind makes GetUtcOffset treat the value as Vietnam wall-clock time
        // rather than converting it from UTC or local time.
        var day = DateTime.SpecifyKind(vnDate.Date, DateTimeKind.Unspecified);
        // Each end takes the offset for its own date, so the range stays correct even if the
        // zone's offset differed between the two days.
        var from = new DateTimeOffset(day, AgencyOpenStateCalculator.VietnamTimeZone.GetUtcOffset(day));
        var next = day.AddDays(1);
        // The end is exclusive: callers filter with CreatedAt < ToExclusive, so an event at
        // exactly local midnight counts toward the next day only.
        var toExclusive = new DateTimeOffset(next, AgencyOpenStateCalculator.VietnamTimeZone.GetUtcOffset(next));
        return (from, toExclusive);
    }

    /// <summary>
    /// This returns local midnight at the start of the day 13 months before today (Vietnam time).
    /// For example, if today is 15 March, the cutoff is the start of 15 February of the previous
    /// year.
    /// </summary>
    public static DateTimeOffset RawCutoff(DateTimeOffset now) =>
        DayRange(TodayVn(now).AddMonths(-RawRetentionMonths)).From;

    // Per-(agency, type) counts plus distinct sessions over a raw range. The query
    // stays at the (agency, type) level; callers fold types together afterwards.
    public static IQueryable<AgencyWebEventCountRow> Counts(IQueryable<AgencyWebEvent> events, DateTimeOffset from, DateTimeOffset to) =>
        events
            .Where(e => e.CreatedAt >= from && e.CreatedAt < to)
            .GroupBy(e => new { e.AgencyId, e.EventType })
            .Select(g => new AgencyWebEventCountRow
            {
                AgencyId = g.Key.AgencyId,
                EventType = g.Key.EventType,
                Count = g.Count(),
                Sessions = g.Select(e => e.SessionHash).Distinct().Count()
            });

    /// <summary>
    /// Both date bounds are inclusive calendar dates, unlike the raw queries, which use a half-open
    /// time range. An empty agencyIds array matches no rows.
    /// </summary>
    public static IQueryable<AgencyRowCount> CallClicks(IQueryable<AgencyWebEventDaily> daily, int[] agencyIds, DateTime fromDate, DateTime toDate) =>
        daily
            .Where(d => agencyIds.Contains(d.AgencyId) && d.EventType == AgencyWebEventType.CallClick && d.Date >= fromDate && d.Date <= toDate)
            .GroupBy(d => d.AgencyId)
            .Select(g => new AgencyRowCount { AgencyId = g.Key, Count = g.Sum(x => x.Count) });

    public static IQueryable<AgencyWebEventDaily> DailyRows(IQueryable<AgencyWebEventDaily> daily, int[] agencyIds, DateTime fromDate, DateTime toDate) =>
        daily.Where(d => agencyIds.Contains(d.AgencyId) && d.Date >= fromDate && d.Date <= toDate);

    // (source, event type, session) triples with their event counts, for the
    // source breakdown.
    public static IQueryable<AgencyWebSourceSessionRow> BySourceSession(IQueryable<AgencyWebEvent> events, int[] agencyIds, DateTimeOffset from, DateTimeOffset to) =>
        events
            .Where(e => agencyIds.Contains(e.AgencyId) && e.CreatedAt >= from && e.CreatedAt < to)
            .GroupBy(e => new { e.SourceJson, e.EventType, e.SessionHash })
            .Select(g => new AgencyWebSourceSessionRow
            {
                SourceJson = g.Key.SourceJson,
                EventType = g.Key.EventType,
                SessionHash = g.Key.SessionHash,
                Count = g.Count()
            });

    // First hit of each session per event type; a session that produced three
    // event types shows up as three rows.
    public static IQueryable<AgencyWebSessionRow> Sessions(IQueryable<AgencyWebEvent> events, int[] agencyIds, DateTimeOffset from, DateTimeOffset to) =>
        events
            .Where(e => agencyIds.Contains(e.AgencyId) && e.CreatedAt >= from && e.CreatedAt < to)
            .GroupBy(e => new { e.EventType, e.SessionHash })
            .Select(g => new AgencyWebSessionRow
            {
                EventType = g.Key.EventType,
                SessionHash = g.Key.SessionHash,
                FirstAt = g.Min(x => x.CreatedAt)
            });

    // Event counts and distinct sessions per (page, event type).
    public static IQueryable<AgencyWebEventKeyRow> ByPage(IQueryable<AgencyWebEvent> events, int[] agencyIds, DateTimeOffset from, DateTimeOffset to) =>
        events
            .Where(e => agencyIds.Contains(e.AgencyId) && e.CreatedAt >= from && e.CreatedAt < to)
            .GroupBy(e => new { e.PagePath, e.EventType })
            .Select(g => new AgencyWebEventKeyRow
            {
                Key = g.Key.PagePath,
                EventType = g.Key.EventType,
                Count = g.Count(),
                Sessions = g.Select(e => e.SessionHash).Distinct().Count()
            });

    /// <summary>
    /// The order of preference is utm_source, then referrer, then the direct label. Values are
    /// trimmed, so sources that differ only in surrounding whitespace group together.
    /// </summary>
    public static string SourceLabel(string sourceJson)
    {
        if (string.IsNullOrWhiteSpace(sourceJson))
        {
            return DirectSource;
        }

        // Malformed JSON, or a field value that Value<string> cannot convert, is treated as direct
        // traffic instead of failing the whole breakdown.
        try
        {
            var token = JToken.Parse(sourceJson);
            // Valid JSON that is not an object, such as an array or a bare string, falls through
            // to the direct label.
            if (token is JObject o)
            {
                // utm_source is the campaign origin (facebook, google...). referrer
                // alone would lump every paid click in with organic ones.
                var utm = o.Value<string>("utm_source");
                if (!string.IsNullOrWhiteSpace(utm))
                {
                    return utm.Trim();
                }

                var referrer = o.Value<string>("referrer");
                if (!string.IsNullOrWhiteSpace(referrer))
                {
                    return referrer.Trim();
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidCastException)
        {
        }

        return DirectSource;
    }
}
