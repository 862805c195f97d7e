/*
 * Builds a monthly web-activity report for agencies and turns it into CSV exports. Report and
 * Export both resolve the caller's scope, check a permission, then call BuildAsync. BuildAsync
 * parses the month and narrows agency profiles by scope, agency and region. It sums daily
 * aggregate rows, cut off at yesterday, into totals, per-agency rows and a gap-free day series.
 * When the month is still inside the raw-event window and aggregation has run, it also queries raw
 * events for source and page breakdowns and replaces the summed session counts with
 * distinct-session counts. Export validates a view name and renders one of four CSV tables from
 * the same Built result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using AgencyTypeEnum = Lada.Framework.Data.Domains.Categories.AgencyType;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Báo cáo theo tháng cho bưu cục. Cộng dồn bảng tổng hợp theo ngày; bóc tách
/// nguồn/trang đọc từ thô khi tháng còn trong cửa sổ dữ liệu thô. Phạm vi qua
/// <see cref="IAgencyProfileScopeResolver"/>. Export chỉ dựng byte CSV.
/// </summary>
public class AgencyWebReportService : IAgencyWebReportService
{
    /// <summary>Kích thước tối đa của mỗi bảng bóc tách (nguồn/trang).</summary>
    public const int TopBreakdown = 20;

    /// <summary>Bảng CSV có thể xuất.</summary>
    public static readonly IReadOnlyList<string> ExportViews = ["agencies", "daily", "sources", "pages"];

    /// <summary>
    /// Needs exactly four digits, a dash and two digits, so "2026-9" or "2026-09-01" fail to match;
    /// the year and month ranges are checked after parsing.
    /// </summary>
    private static readonly Regex MonthPattern = new(@"^(\d{4})-(\d{2})$", RegexOptions.CultureInvariant);

    /// <summary>Tiêu đề cột của một dãy số đếm.</summary>
    private static readonly string[] CountHeaders =
    [
        "Xem trang (lượt)", "Xem trang (phiên)",
        "Gọi (lượt)", "Gọi (phiên)",
        "Chỉ đường (lượt)", "Chỉ đường (phiên)",
        "Zalo (lượt)", "Zalo (phiên)",
        "Gần tôi (lượt)", "Gần tôi (phiên)",
        "Widget tuyến (lượt)", "Widget tuyến (phiên)",
    ];

    private readonly IAgencyProfileScopeResolver _scopeResolver;
    private readonly IRepository<AgencyProfile> _profileRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepo;
    /// <summary>
    /// Supplies both the daily aggregate table (Daily) and the raw event table (Events) that
    /// BuildAsync reads.
    /// </summary>
    private readonly IAgencyWebEventSource _source;

    public AgencyWebReportService(
        IAgencyProfileScopeResolver scopeResolver,
        IRepository<AgencyProfile> profileRepo,
        IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepo,
        IAgencyWebEventSource source)
    {
        _scopeResolver = scopeResolver;
        _profileRepo = profileRepo;
        _agencyRepo = agencyRepo;
        _source = source;
    }

    /// <summary>Xem số liệu: có quyền báo cáo hoặc là quản lý bưu cục của mình.</summary>
    public static bool CanReport(AgencyProfileScope scope) =>
        scope.Kind != AgencyProfileScopeKind.None &&
        (scope.HasRole("AgencyProfile.Report") || scope.IsOwnBranchManager);

    /// <summary>Xuất số liệu: có quyền xuất hoặc là quản lý bưu cục của mình.</summary>
    public static bool CanExport(AgencyProfileScope scope) =>
        scope.Kind != AgencyProfileScopeKind.None &&
        (scope.HasRole("AgencyProfile.Export") || scope.IsOwnBranchManager);

    // ─── Báo cáo ────────────────────────────────────────────────────────────

    public async Task<AgencyProfileResult<AgencyWebReport>> Report(
        AgencyWebReportQuery query, AgencyProfileActor actor)
    {
        try
        {
            var scope = await _scopeResolver.ResolveAsync(actor.UserId);
            // The permission check runs before BuildAsync, so a denied caller triggers none of the
            // report queries.
            if (!CanReport(scope))
            {
                return AgencyProfileResult<AgencyWebReport>.Fail(
                    "FORBIDDEN", "Bạn không có quyền xem báo cáo bưu cục.");
            }

            // One captured instant drives the default month, the yesterday cut-off and the
            // raw-data cutoff, so all three agree within a single request.
            var built = await BuildAsync(query, scope, DateTimeOffset.Now);
            // BuildAsync sets either Error or Report; when Error is null, Report is present, which
            // the null-forgiving operator relies on.
            return built.Error ?? AgencyProfileResult<AgencyWebReport>.Ok(built.Report!);
        }
        catch (AgencyProfileAccessDeniedException denied)
        {
            // An access-denied exception raised during resolution or building becomes a FORBIDDEN
            // result instead of propagating to the caller.
            return AgencyProfileResult<AgencyWebReport>.Fail("FORBIDDEN", denied.Message);
        }
    }

    public async Task<AgencyProfileResult<AgencyWebReportFile>> Export(
        AgencyWebReportQuery query, string? view, AgencyProfileActor actor)
    {
        try
        {
            var scope = await _scopeResolver.ResolveAsync(actor.UserId);
            if (!CanExport(scope))
            {
                return AgencyProfileResult<AgencyWebReportFile>.Fail(
                    "FORBIDDEN", "Bạn không có quyền xuất báo cáo bưu cục.");
            }

            // A null or blank view defaults to "agencies", and " Daily " normalises to "daily"
            // before validation.
            var kind = (string.IsNullOrWhiteSpace(view) ? "agencies" : view.Trim().ToLowerInvariant());
            // The lookup is case-sensitive, so it only works because kind was lowercased first.
            if (!ExportViews.Contains(kind))
            {
                return AgencyProfileResult<AgencyWebReportFile>.Fail(
                    "VALIDATION_ERROR",
                    $"Bảng xuất phải là một trong: {string.Join(", ", ExportViews)}.",
                    ["View"]);
            }

            var built = await BuildAsync(query, scope, DateTimeOffset.Now);
            if (built.Error is not null)
            {
                // The build error is typed for AgencyWebReport, so its fields are copied one by
                // one into a result of the file type.
                return new AgencyProfileResult<AgencyWebReportFile>
                {
                    Result = built.Error.Result,
                    Message = built.Error.Message,
                    ErrorCode = built.Error.ErrorCode,
                    Fields = built.Error.Fields
                };
            }

            var report = built.Report!;
            // The default arm is reached only by "agencies", because every other name was rejected
            // above.
            var rows = kind switch
            {
                "daily" => DailyCsv(report, built.DailyRows, built.Names),
                "sources" => BreakdownCsv("Nguồn truy cập", report.Sources),
                "pages" => BreakdownCsv("Trang", report.Pages),
                _ => AgenciesCsv(report),
            };

            // With month 2026-09 and view daily, the file name is
            // bao-cao-buu-cuc-2026-09-daily.csv.
            return AgencyProfileResult<AgencyWebReportFile>.Ok(new AgencyWebReportFile
            {
                FileName = $"bao-cao-buu-cuc-{report.Month}-{kind}.csv",
                Content = AgencyReportCsv.Build(rows),
            });
        }
        catch (AgencyProfileAccessDeniedException denied)
        {
            return AgencyProfileResult<AgencyWebReportFile>.Fail("FORBIDDEN", denied.Message);
        }
    }

    // ─── Dựng báo cáo (dùng chung Report/Export) ────────────────────────────

    /// <summary>Tháng theo MÚI GIỜ VN; rỗng lấy tháng hiện tại.</summary>
    public static bool TryParseMonth(string? month, DateTimeOffset now, out DateTime monthStart)
    {
        if (string.IsNullOrWhiteSpace(month))
        {
            // A blank month means the current month by the Vietnam calendar date, which can differ
            // from the server's local date near midnight.
            var today = AgencyWebEventQueries.TodayVn(now);
            // The kind is Unspecified because this is a calendar date, not an instant; DayRange
            // converts it to UTC bounds later.
            monthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Unspecified);
            return true;
        }

        monthStart = default;
        var match = MonthPattern.Match(month.Trim());
        if (!match.Success) return false;

        var year = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var monthNumber = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        // Only years 2000–2100 and months 1–12 pass, so "2026-13" is rejected here even though it
        // matched the pattern.
        if (year is < 2000 or > 2100 || monthNumber is < 1 or > 12) return false;

        monthStart = new DateTime(year, monthNumber, 1, 0, 0, 0, DateTimeKind.Unspecified);
        return true;
    }

    private async Task<Built> BuildAsync(
        AgencyWebReportQuery query, AgencyProfileScope scope, DateTimeOffset now)
    {
        // An unparsable month returns a Built that carries only Error, so no database query runs.
        if (!TryParseMonth(query.Month, now, out var monthStart))
        {
            return new Built
            {
                Error = AgencyProfileResult<AgencyWebReport>.Fail(
                    "VALIDATION_ERROR", "Tháng báo cáo phải có dạng yyyy-MM (ví dụ 2026-09).", ["Month"])
            };
        }

        // Hồ sơ trong phạm vi + lọc bưu cục/vùng.
        var profiles = _profileRepo.Query();
        // Own scope limits every later query to the caller's single agency.
        if (scope.Kind == AgencyProfileScopeKind.Own)
        {
            var own = scope.OwnAgencyId;
            profiles = profiles.Where(p => p.AgencyId == own);
        }

        // A null, zero or negative AgencyId means no filter; a positive one is checked against the
        // scope before it narrows the profiles.
        if (query.AgencyId is > 0)
        {
            var only = query.AgencyId.Value;
            scope.EnsureCanAccess(only);
            profiles = profiles.Where(p => p.AgencyId == only);
        }

        // The whole agency parent table is loaded into memory so that Descendants can walk the
        // hierarchy from the region. The resulting ids are ANDed with any agency filter already
        // applied.
        if (query.RegionId is > 0)
        {
            var edges = await _agencyRepo.Query()
                .Select(a => new { a.Id, a.ParentId })
                .ToListAsync();
            var inRegion = AgencyProfileQueries
                .Descendants(edges.Select(n => (n.Id, n.ParentId)), query.RegionId.Value)
                .ToArray();
            profiles = profiles.Where(p => inRegion.Contains(p.AgencyId));
        }

        // Nhãn/mã được chốt về id khi dựng.
        var profileRows = await profiles.Select(p => new { p.AgencyId, p.DisplayName }).ToListAsync();
        // These ids bound every later query: agency codes, daily rows and raw events.
        var ids = profileRows
            .Select(p => p.AgencyId)
            .ToArray();
        // The code lookup is skipped when no profiles are in scope; an agency without a code maps
        // to an empty string.
        var codes = ids.Length == 0
            ? new Dictionary<int, string>()
            : await _agencyRepo.QueryAll().Where(a => ids.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Code ?? string.Empty);
        // Keyed by AgencyId, so ToDictionary requires at most one profile per agency. A missing
        // code becomes an empty string.
        var names = profileRows
            .ToDictionary(p => p.AgencyId, p => (Code: codes.GetValueOrDefault(p.AgencyId) ?? string.Empty,
                                                 Name: AgencyProfileNaming.FullName(p.DisplayName)));

        // Ngày tổng hợp gần nhất: MAX(Date) của bảng theo ngày.
        var raw = monthStart.AddMonths(1).AddDays(-1);
        var today = AgencyWebEventQueries.TodayVn(now);
        var yesterday = today.AddDays(-1);
        // monthEnd is the earlier of the month's last day and yesterday. With month 2026-09 and
        // today 2026-09-15 it is 2026-09-14. For the current month on its first day, or for a
        // future month, it falls before monthStart, and the range is empty.
        var monthEnd = raw < yesterday ? raw : yesterday;

        // The maximum is taken over the whole daily table, not the filtered agencies, and it is
        // null when the table is empty.
        DateTime? last = await _source.Daily.Select(d => (DateTime?)d.Date).MaxAsync();

        // Both an empty id list and an empty date range skip the query and produce no rows.
        var dailyRows = ids.Length == 0 || monthEnd < monthStart
            ? new List<AgencyWebEventDaily>()
            : await AgencyWebEventQueries.DailyRows(_source.Daily, ids, monthStart, monthEnd).ToListAsync();

        // To falls back to monthStart when the range is empty, so From and To never run backwards.
        var report = new AgencyWebReport
        {
            Month = monthStart.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            From = monthStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            To = (monthEnd < monthStart ? monthStart : monthEnd).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            LastAggregatedDate = last?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Agencies = names
                .OrderBy(n => n.Value.Name)
                .Select(n => new AgencyLookupOption { Id = n.Key, Name = $"{n.Value.Code} · {n.Value.Name}" })
                .ToList(),
        };

        // The region pick-list is filled only for All scope; other scopes get an empty list.
        report.Regions = scope.Kind == AgencyProfileScopeKind.All
            ? await _agencyRepo.Query()
                .Where(a => a.AgencyType == AgencyTypeEnum.DistributionRegion)
                .OrderBy(a => a.Name)
                .Select(a => new AgencyLookupOption { Id = a.Id, Name = a.Name ?? string.Empty })
                .ToListAsync()
            : [];

        // Tổng cả giai đoạn (lọc bưu cục/vùng đã gói trong IQueryable).
        foreach (var daily in dailyRows)
        {
            // Event and session counts here come from the daily rows. The session part may be
            // overwritten below when raw data is available.
            report.Totals.Add(daily.EventType, daily.Count, daily.SessionCount);
        }

        // Every agency in scope gets a row, including those with no events, which show zeros. Rows
        // are sorted by call clicks, then total, both descending, then by name.
        report.Rows = [.. names
            .Select(n =>
            {
                var row = new AgencyWebReportRow { AgencyId = n.Key, Code = n.Value.Code, FullName = n.Value.Name };
                // Each agency scans all daily rows, so the cost grows with agencies times rows.
                foreach (var daily in dailyRows.Where(d => d.AgencyId == n.Key))
                {
                    row.Counts.Add(daily.EventType, daily.Count, daily.SessionCount);
                }

                return row;
            })
            .OrderByDescending(r => r.Counts.CallClicks)
            .ThenByDescending(r => r.Counts.Total)
            .ThenBy(r => r.FullName)];

        // Chuỗi ngày trọn gói (ngày chưa có sự kiện = 0) để FE vẽ liền mạch.
        for (var day = monthStart; day <= monthEnd; day = day.AddDays(1))
        {
            var current = day;
            var counts = new AgencyWebCounts();
            // Matching uses exact DateTime equality, so daily rows must carry midnight dates to be
            // counted on their day.
            foreach (var daily in dailyRows.Where(d => d.Date == current))
            {
                counts.Add(daily.EventType, daily.Count, daily.SessionCount);
            }

            // One entry is added per day from monthStart to monthEnd inclusive; the list stays
            // empty when the range is empty.
            report.Daily.Add(new AgencyWebReportDay
            {
                Date = current.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Counts = counts,
            });
        }

        // Bóc tách chỉ khi còn thô, và chỉ tới ngày đã được tổng hợp.
        var (startUtc, _) = AgencyWebEventQueries.DayRange(monthStart);
        // Raw data counts as available only when the UTC start of the month's first day is at or
        // after the cutoff, so the whole month must lie inside the raw window.
        report.RawAvailable = startUtc >= AgencyWebEventQueries.RawCutoff(now);

        // reconciledThrough is the earlier of the last aggregated date and monthEnd. If last is
        // 2026-09-10 and monthEnd is 2026-09-14, raw queries stop at the end of the 10th.
        var reconciledThrough = last is { } lastAggregated && lastAggregated < monthEnd ? lastAggregated : monthEnd;
        // Breakdowns need raw data, at least one agency, a completed aggregation and a non-empty
        // reconciled range. Otherwise Sources and Pages keep their defaults and SessionsExact
        // stays false.
        if (report.RawAvailable && ids.Length > 0 && last is not null && reconciledThrough >= monthStart)
        {
            // Only the end of the last reconciled day is used; the start stays the month's first
            // day in UTC.
            var (_, rawEnd) = AgencyWebEventQueries.DayRange(reconciledThrough);
            // Rows carry a session hash, so Top can count distinct sessions per source label.
            var sourceRows = await AgencyWebEventQueries.BySourceSession(_source.Events, ids, startUtc, rawEnd).ToListAsync();
            report.Sources = Top(sourceRows.Select(r => (
                AgencyWebEventQueries.SourceLabel(r.SourceJson),
                r.EventType, r.SessionHash, r.Count)));

            // Page rows arrive with session counts already computed and are merged by TopDistinct.
            var pageRows = await AgencyWebEventQueries.ByPage(_source.Events, ids, startUtc, rawEnd).ToListAsync();
            report.Pages = TopDistinct(pageRows.Select(r => (
                r.Key ?? string.Empty, r.EventType, r.Count, r.Sessions)));

            // Each session row is counted as one session of its event type for the totals and
            // daily series below.
            var sessionRows = await AgencyWebEventQueries.Sessions(_source.Events, ids, startUtc, rawEnd).ToListAsync();
            foreach (var type in Enum.GetValues<AgencyWebEventType>())
            {
                // This overwrites the summed daily session counts with the raw session count for
                // each event type. Event counts still come from the daily rows up to monthEnd.
                report.Totals.SetSessions(type, sessionRows.Count(s => s.EventType == type));
            }

            foreach (var day in report.Daily)
            {
                foreach (var type in Enum.GetValues<AgencyWebEventType>())
                {
                    // A session is counted on the Vietnam date of its FirstAt. The loop scans all
                    // session rows for every day and type, so the cost grows with days × types ×
                    // sessions.
                    day.Counts.SetSessions(
                        type,
                        sessionRows.Count(s =>
                            s.EventType == type &&
                            AgencyWebEventQueries.TodayVn(s.FirstAt).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == day.Date));
                }
            }

            // Tells the consumer that session figures come from raw sessions rather than sums of
            // daily counts.
            report.SessionsExact = true;
        }

        return new Built
        {
            Report = report,
            DailyRows = dailyRows,
            Names = names,
        };
    }

    /// <summary>Bảng độc lập nên mỗi bảng tự giữ đủ TopBreakdown theo số lượt.</summary>
    private static List<AgencyWebReportBreakdown> Top(
        IEnumerable<(string Label, AgencyWebEventType EventType, string SessionHash, int Count)> rows) =>
        [.. rows
            .GroupBy(r => r.Label, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Grouping ignores case, so "Google" and "google" merge under whichever spelling
                // appears first.
                var breakdown = new AgencyWebReportBreakdown { Label = g.First().Label };
                foreach (var typeGroup in g.GroupBy(r => r.EventType))
                {
                    // Sessions are passed as 0 here and set on the next line from distinct hashes.
                    breakdown.Counts.Add(typeGroup.Key, typeGroup.Sum(r => r.Count), 0);
                    // Session hashes a, a and b for one label and type give 2 sessions.
                    breakdown.Counts.SetSessions(typeGroup.Key, typeGroup.Select(r => r.SessionHash).Distinct(StringComparer.Ordinal).Count());
                }

                return breakdown;
            })
            .OrderByDescending(b => b.Counts.Total)
            .ThenBy(b => b.Label, StringComparer.Ordinal)
            .Take(TopBreakdown)];

    private static List<AgencyWebReportBreakdown> TopDistinct(
        IEnumerable<(string Key, AgencyWebEventType EventType, int Count, int Sessions)> rows) =>
        [.. rows
            .GroupBy(r => r.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                // Keys group by exact ordinal match, so page paths that differ only in case stay
                // separate.
                var breakdown = new AgencyWebReportBreakdown { Label = g.Key };
                foreach (var r in g)
                {
                    // Count and session figures are summed as given across the group's rows.
                    breakdown.Counts.Add(r.EventType, r.Count, r.Sessions);
                }

                return breakdown;
            })
            .OrderByDescending(b => b.Counts.Total)
            .ThenBy(b => b.Label, StringComparer.Ordinal)
            .Take(TopBreakdown)];

    // ─── Dựng CSV ────────────────────────────────────────────────────────────

    /// <summary>Mười hai số đếm của một <see cref="AgencyWebCounts"/>, theo <see cref="CountHeaders"/>.</summary>
    private static IEnumerable<string> CountCells(AgencyWebCounts c) =>
    [
        AgencyReportCsv.Number(c.PageViews), AgencyReportCsv.Number(c.PageViewSessions),
        AgencyReportCsv.Number(c.CallClicks), AgencyReportCsv.Number(c.CallSessions),
        AgencyReportCsv.Number(c.DirectionsClicks), AgencyReportCsv.Number(c.DirectionsSessions),
        AgencyReportCsv.Number(c.ZaloClicks), AgencyReportCsv.Number(c.ZaloSessions),
        AgencyReportCsv.Number(c.NearbyResults), AgencyReportCsv.Number(c.NearbySessions),
        AgencyReportCsv.Number(c.RouteWidgetClicks), AgencyReportCsv.Number(c.RouteWidgetSessions),
    ];

    private static IEnumerable<IEnumerable<string>> AgenciesCsv(AgencyWebReport report)
    {
        // The three fixed headings plus the twelve count headings give fifteen columns, which
        // matches the three text cells plus CountCells on each data row.
        yield return new[] { "Tháng", "Mã bưu cục", "Bưu cục" }.Concat(CountHeaders).Select(AgencyReportCsv.Text);

        // Rows come out in the report's order (call clicks, total, name), followed by one total
        // row built from Totals.
        foreach (var row in report.Rows)
        {
            yield return new[] { AgencyReportCsv.Text(report.Month), AgencyReportCsv.Text(row.Code),
                AgencyReportCsv.Text(row.FullName) }
                .Concat(CountCells(row.Counts));
        }

        // Dòng tổng cuối là cộng dồn mọi ngày trong giai đoạn.
        yield return new[] { AgencyReportCsv.Text(report.Month), string.Empty, AgencyReportCsv.Text("Tổng") }
            .Concat(CountCells(report.Totals));
    }

    /// <summary>Theo ngày tăng dần rồi theo bưu cục.</summary>
    private static IEnumerable<IEnumerable<string>> DailyCsv(
        AgencyWebReport report,
        List<AgencyWebEventDaily> rows,
        Dictionary<int, (string Code, string Name)> names)
    {
        // The header matches the agencies table except that the first column holds the date.
        yield return new[] { "Ngày", "Mã bưu cục", "Bưu cục" }.Concat(CountHeaders).Select(AgencyReportCsv.Text);

        // Groups are ordered by date and then by agency id, not by name, and each group merges
        // that agency's event types for the day.
        foreach (var group in rows.GroupBy(r => (r.Date, r.AgencyId)).OrderBy(g => g.Key.Date).ThenBy(g => g.Key.AgencyId))
        {
            var counts = new AgencyWebCounts();
            foreach (var r in group)
            {
                counts.Add(r.EventType, r.Count, r.SessionCount);
            }

            // Looks up the code and name captured in BuildAsync, so the labels match the report
            // rows.
            var name = names.GetValueOrDefault(group.Key.AgencyId);
            yield return new[]
                {
                    AgencyReportCsv.Text(group.Key.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
                    AgencyReportCsv.Text(name.Code), AgencyReportCsv.Text(name.Name)
                }
                .Concat(CountCells(counts));
        }
    }

    private static IEnumerable<IEnumerable<string>> BreakdownCsv(string label, List<AgencyWebReportBreakdown> rows)
    {
        // The first column is named by the caller ("Nguồn truy cập" or "Trang"), followed by the
        // twelve count headings.
        yield return (new[] { AgencyReportCsv.Text(label) }).Concat(CountHeaders.Select(AgencyReportCsv.Text));
        foreach (var row in rows)
        {
            // Rows keep the order and the top-TopBreakdown limit already applied by Top or
            // TopDistinct.
            yield return new[] { AgencyReportCsv.Text(row.Label) }.Concat(CountCells(row.Counts));
        }
    }

    /// <summary>Kết quả dựng báo cáo dùng chung cho Report/Export.</summary>
    private sealed class Built
    {
        /// <summary>
        /// Set only when month validation fails; Report is then null.
        /// </summary>
        public AgencyProfileResult<AgencyWebReport>? Error { get; init; }

        public AgencyWebReport? Report { get; init; }

        /// <summary>
        /// The raw daily rows are kept for the daily CSV export, which re-groups them by date and
        /// agency.
        /// </summary>
        public List<AgencyWebEventDaily> DailyRows { get; init; } = [];

        public Dictionary<int, (string Code, string Name)> Names { get; init; } = [];
    }
}
