/*
 * Rolls up monthly KPI assignments for one user or agency into a quarter or year figure per
 * metric, counting only months whose result snapshot is closed. AggregateAsync resolves the month
 * range, checks that the caller may see the subject, loads non-rejected assignments with their
 * metrics and closed results, then groups them by metric. Combine merges each metric's closed
 * months in one of three ways: the latest closed month for point-in-time metrics, summed numerator
 * over summed denominator for ratios, and plain sums otherwise. The engine service then scores
 * each combined actual, and the method adds totals and notes listing unclosed months.
 */
using System.Globalization;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

public class KpiAggregationService : IKpiAggregationService
{
    /// <summary>
    /// These keys are read from a snapshot's DetailJson by ReadRatioParts, but only when the
    /// snapshot's own Numerator or Denominator column is null.
    /// </summary>
    public const string DetailNumeratorKey = "TuSo";
    public const string DetailDenominatorKey = "MauSo";

    private readonly IRepository<KpiAssignment> _assignmentRepository;
    private readonly IRepository<KpiMetric> _metricRepository;
    private readonly IRepository<KpiResult> _resultRepository;
    private readonly IRepository<Agency> _agencyRepository;
    private readonly IUserRepository<User> _userRepository;
    private readonly IKpiVisibilityResolver _visibility;
    private readonly IKpiEngineService _engineService;
    private readonly ILogger<KpiAggregationService> _logger;

    public KpiAggregationService(
        IRepository<KpiAssignment> assignmentRepository,
        IRepository<KpiMetric> metricRepository,
        IRepository<KpiResult> resultRepository,
        IRepository<Agency> agencyRepository,
        IUserRepository<User> userRepository,
        IKpiVisibilityResolver visibility,
        IKpiEngineService engineService,
        ILogger<KpiAggregationService> logger)
    {
        _assignmentRepository = assignmentRepository;
        _metricRepository = metricRepository;
        _resultRepository = resultRepository;
        _agencyRepository = agencyRepository;
        _userRepository = userRepository;
        _visibility = visibility;
        _engineService = engineService;
        _logger = logger;
    }

    /// <summary>
    /// Returns null for an invalid period or a subject the caller cannot see. In every other case
    /// it returns a result, with empty Items when no assignment falls in range.
    /// </summary>
    public async Task<KpiAggregationResult?> AggregateAsync(KpiAggregationQuery query, int currentUserId)
    {
        // A firstMonth of 0 is the sentinel ResolveMonthRange returns for an invalid request.
        var (firstMonth, lastMonth) = ResolveMonthRange(query);
        if (firstMonth == 0)
            return null;

        // Ownership: without a global grant only visible subjects may be rolled up.
        if (!await IsVisibleAsync(query.SubjectKind, query.SubjectId, currentUserId))
            return null;

        // Source rows in range.
        var assignments = await _assignmentRepository.Query()
            .Where(x => x.SubjectKind == query.SubjectKind
                        && x.SubjectId == query.SubjectId
                        && x.PeriodYear == query.PeriodYear
                        && x.PeriodMonth >= firstMonth && x.PeriodMonth <= lastMonth
                        && x.Status != KpiAssignmentStatus.Rejected)
            .ToListAsync();

        var result = new KpiAggregationResult
        {
            SubjectKind = query.SubjectKind,
            SubjectId = query.SubjectId,
            SubjectName = await GetSubjectNameAsync(query.SubjectKind, query.SubjectId),
            PeriodType = query.PeriodType,
            PeriodYear = query.PeriodYear,
            PeriodIndex = query.PeriodType == KpiPeriodType.Year ? 0 : query.PeriodIndex,
            FromDate = KpiPeriod.MonthStart(query.PeriodYear, firstMonth),
            ToDate = KpiPeriod.MonthEnd(query.PeriodYear, lastMonth)
        };

        // The header, with subject name and date span, is still returned so an empty period can be
        // shown.
        if (assignments.Count == 0)
            return result;

        // Metrics are keyed by Id so that a group whose metric is not found can be skipped below.
        var metricIds = assignments.Select(x => x.MetricId).Distinct().ToList();
        var metrics = await _metricRepository.QueryAll()
            .Where(m => metricIds.Contains(m.Id))
            .ToDictionaryAsync(m => m.Id);

        // Snapshots attach to the planned row by AssignmentId.
        var assignmentIds = assignments.Select(x => x.Id).ToList();
        // Only snapshots with ClosedTime set count. ToDictionaryAsync throws if two closed results
        // share an AssignmentId, so at most one closed result per assignment is expected.
        var closedResults = await _resultRepository.Query()
            .Where(r => assignmentIds.Contains(r.AssignmentId) && r.ClosedTime != null)
            .ToDictionaryAsync(r => r.AssignmentId);

        var groups = assignments.GroupBy(x => x.MetricId);
        foreach (var group in groups)
        {
            if (!metrics.TryGetValue(group.Key, out var metric))
                continue;

            // Sorting by month makes closed[0] the earliest and closed[^1] the latest closed
            // month, which the date range below and Combine rely on.
            var ordered = group.OrderBy(x => x.PeriodMonth).ToList();
            var closed = ordered
                .Where(a => closedResults.ContainsKey(a.Id))
                .Select(a => (Assignment: a, Snapshot: closedResults[a.Id]))
                .ToList();
            // Each month is listed once even when several assignments fall in it.
            var unclosedMonths = ordered
                .Where(a => !closedResults.ContainsKey(a.Id))
                .Select(a => a.PeriodMonth)
                .Distinct()
                .OrderBy(m => m)
                .ToList();

            var isPointInTime = _engineService.IsPointInTimeMetric(metric);
            var isRatio = _engineService.IsRatioMetric(metric);

            var item = new KpiAggregationItem
            {
                MetricId = metric.Id,
                MetricCode = metric.Code,
                MetricName = metric.Name,
                Unit = metric.Unit,
                Direction = metric.Direction,
                SourceType = metric.SourceType,
                IsPointInTime = isPointInTime,
                IsRatio = isRatio,
                AssignedMonthCount = ordered.Select(x => x.PeriodMonth).Distinct().Count(),
                ClosedMonthCount = closed.Count,
                UnclosedMonthCount = unclosedMonths.Count
            };

            // With no closed month the item carries only counts and a note; its actual stays
            // empty, so it adds to PendingCount.
            if (closed.Count == 0)
            {
                item.Note = $"Chưa tháng nào chốt — còn {unclosedMonths.Count} tháng chưa chốt" +
                            $": {DescribeMonths(unclosedMonths)}";
                result.Items.Add(item);
                continue;
            }

            var weights = closed.Select(c => c.Assignment).ToList();
            // Weight is the plain mean over closed months, rounded to 2 decimals; weights 10, 10
            // and 20 give 13.33. CapPercent is the largest cap among closed months.
            item.Weight = Round(weights.Sum(x => x.Weight) / weights.Count);
            item.CapPercent = weights.Max(x => x.CapPercent);
            var firstClosedMonth = weights[0].PeriodMonth;
            var lastClosedMonth = weights[^1].PeriodMonth;
            // A point-in-time actual covers only the last closed month, so the start date moves to
            // it; with months 1 and 2 closed, ActualFromDate is the start of month 2.
            item.ActualFromDate = KpiPeriod.MonthStart(query.PeriodYear, isPointInTime ? lastClosedMonth : firstClosedMonth);
            item.ActualToDate = KpiPeriod.MonthEnd(query.PeriodYear, lastClosedMonth);

            // For ratio metrics Combine also writes item.Numerator and item.Denominator.
            var (targetValue, actualValue, combineNote) = Combine(metric, closed, isPointInTime, isRatio, item);
            item.TargetValue = targetValue;
            item.ActualValue = actualValue;
            item.Note = combineNote;

            if (unclosedMonths.Count > 0)
            {
                var unclosedClause = $"còn {unclosedMonths.Count} tháng chưa chốt: {DescribeMonths(unclosedMonths)}";
                // The unclosed-month clause is joined after any note from Combine with a
                // semicolon.
                item.Note = item.Note == null ? unclosedClause : $"{item.Note}; {unclosedClause}";
            }

            // Score only when an actual exists.
            if (actualValue.HasValue)
            {
                // This assignment is built only in memory and is never saved. It carries the
                // combined target, mean weight and largest cap so the per-month scoring rule can
                // score the aggregate.
                var rule = new KpiAssignment
                {
                    TargetValue = item.TargetValue,
                    Weight = item.Weight,
                    CapPercent = item.CapPercent
                };
                var score = _engineService.CalculateScore(metric, rule, actualValue.Value);
                item.CompletionPercent = score.CompletionPercent;
                item.CappedCompletionPercent = score.CappedCompletionPercent;
                item.WeightedScore = score.WeightedScore;
                // The engine's invalid-target reason only appears when no earlier note was set.
                item.Note ??= score.InvalidTargetReason;
            }

            result.Items.Add(item);
        }

        // Items are sorted by MetricCode only after every group is built. TotalWeight also
        // includes items whose actual is null.
        result.Items = result.Items.OrderBy(x => x.MetricCode).ToList();
        result.TotalWeight = result.Items.Sum(x => x.Weight);
        result.TotalScore = Round(result.Items.Sum(x => x.WeightedScore));
        result.PendingCount = result.Items.Count(x => !x.ActualValue.HasValue);

        // Aggregate-level closure counts.
        var unclosedInRange = assignments
            .Where(a => !closedResults.ContainsKey(a.Id))
            .Select(a => a.PeriodMonth)
            .Distinct()
            .OrderBy(m => m)
            .ToList();
        // ClosedMonthCount is derived by subtraction, so a month counts as closed only if every
        // assignment in it is closed. With months 1, 2 and 3 and one unclosed assignment in month
        // 3, the result is 2 closed and 1 unclosed.
        var distinctMonthCount = assignments.Select(x => x.PeriodMonth).Distinct().Count();
        result.UnclosedMonthCount = unclosedInRange.Count;
        result.ClosedMonthCount = distinctMonthCount - unclosedInRange.Count;
        result.Note = unclosedInRange.Count > 0
            ? $"Còn {unclosedInRange.Count} tháng chưa chốt: {DescribeMonths(unclosedInRange)} — bảng chỉ gồm các tháng đã chốt"
            : null;

        return result;
    }

    /// Combine per-month closed figures into one quarter/year figure.
    private static (decimal TargetValue, decimal? ActualValue, string? Note) Combine(
        KpiMetric metric,
        List<(KpiAssignment Assignment, KpiResult Snapshot)> closed,
        bool isPointInTime,
        bool isRatio,
        KpiAggregationItem item)
    {
        // Non-automatic sources: the value is typed on the snapshot; a closed month
        // without it leaves the combined actual empty.
        if (metric.SourceType != KpiSourceType.Auto)
        {
            // For non-automatic sources, ManualValue only gates the result: any closed month
            // without it blanks the actual and returns the plain sum of targets, even for
            // point-in-time or ratio metrics. The combined actual below is still taken from
            // Snapshot.ActualValue.
            var missingManual = closed.Where(c => !c.Snapshot.ManualValue.HasValue)
                                      .Select(c => c.Assignment.PeriodMonth).ToList();
            if (missingManual.Count > 0)
                return (closed.Sum(c => c.Assignment.TargetValue), null,
                    "Chỉ số nhập tay — tháng đã chốt nhưng thiếu giá trị nhập: " + DescribeMonths(missingManual));
        }

        if (isPointInTime)
        {
            // Because closed is ordered by month, this is the latest closed month, and earlier
            // months are ignored for both target and actual.
            var last = closed[^1];
            return (last.Assignment.TargetValue, last.Snapshot.ActualValue,
                $"Chỉ số ảnh chụp — lấy tháng {last.Assignment.PeriodMonth:00} (tháng cuối đã chốt), không cộng dồn");
        }

        if (isRatio)
        {
            var missing = new List<int>();
            // targetWeighted adds each month's target times its denominator, so dividing by denSum
            // gives the denominator-weighted mean target.
            decimal numSum = 0m, denSum = 0m, targetWeighted = 0m;
            foreach (var (assignment, snapshot) in closed)
            {
                var (num, den) = ReadRatioParts(snapshot);
                if (num == null || den == null)
                {
                    missing.Add(assignment.PeriodMonth);
                    continue;
                }

                numSum += num.Value;
                denSum += den.Value;
                targetWeighted += assignment.TargetValue * den.Value;
            }

            // A single month without both parts blocks the ratio, and the target falls back to the
            // simple mean of monthly targets.
            if (missing.Count > 0)
                return (closed.Sum(c => c.Assignment.TargetValue) / closed.Count, null,
                    "Chỉ số tỷ lệ — thiếu tử/mẫu tháng " + DescribeMonths(missing) +
                    ", không tính được Σtử/Σmẫu");

            item.Numerator = numSum;
            item.Denominator = denSum;
            // Numerator and Denominator are already set on the item even when the ratio cannot be
            // taken.
            if (denSum == 0m)
                return (closed.Sum(c => c.Assignment.TargetValue) / closed.Count, null,
                    "Chỉ số tỷ lệ — Σ mẫu số các tháng đã chốt bằng 0, không chia được");

            // Worked example: months with 45/50 and 90/100 and targets 0.9 and 0.8 give an actual
            // of 135/150 = 0.9 and a target of (45 + 80)/150 = 0.8333.
            var quarterValue = Round4(numSum / denSum);
            var quarterTarget = Round4(targetWeighted / denSum);
            return (quarterTarget, quarterValue,
                $"Chỉ số tỷ lệ — Σtử {numSum:0.##} ÷ Σmẫu {denSum:0.##} của {closed.Count} tháng đã chốt" +
                ", mục tiêu bình quân gia quyền theo mẫu số");
        }

        // Sum over nullable decimals skips nulls and returns 0 when every value is null, so this
        // branch always yields an actual and the caller always scores it.
        return (closed.Sum(c => c.Assignment.TargetValue),
            closed.Sum(c => c.Snapshot.ActualValue),
            null);
    }

    private static (decimal? Numerator, decimal? Denominator) ReadRatioParts(KpiResult snapshot)
    {
        // The stored columns take priority over DetailJson, and both must be present to be used.
        if (snapshot.Numerator != null && snapshot.Denominator != null)
            return (snapshot.Numerator, snapshot.Denominator);

        if (string.IsNullOrWhiteSpace(snapshot.DetailJson))
            return (null, null);

        try
        {
            // Malformed JSON raises a JsonException subtype, which is caught below and treated as
            // missing parts. Having only one of the two keys is also treated as missing.
            var detail = JObject.Parse(snapshot.DetailJson);
            var numerator = ReadDecimal(detail[DetailNumeratorKey]);
            var denominator = ReadDecimal(detail[DetailDenominatorKey]);
            return numerator == null || denominator == null ? (null, null) : (numerator, denominator);
        }
        catch (JsonException)
        {
            return (null, null);
        }
    }

    private static decimal? ReadDecimal(JToken? token)
    {
        if (token == null || token.Type == JTokenType.Null)
            return null;

        // Converting through a string with NumberStyles.Any and invariant culture accepts both
        // JSON numbers and numeric strings such as "1,234.5". Text that does not parse yields
        // null.
        return decimal.TryParse(Convert.ToString(token, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    private static string DescribeMonths(IEnumerable<int> months)
    {
        // Months are written as two digits, so 3 and 11 become "03, 11".
        return string.Join(", ", months.Select(m => m.ToString("00")));
    }

    /// (firstMonth, lastMonth) for the query; (0,0) when the request is invalid.
    private static (int FirstMonth, int LastMonth) ResolveMonthRange(KpiAggregationQuery query)
    {
        // A year outside the accepted range, an unknown period type or a quarter index outside 1
        // to 4 all map to (0, 0).
        if (query.PeriodYear is < 2020 or > 2100)
            return (0, 0);

        return query.PeriodType switch
        {
            KpiPeriodType.Year => (1, 12),
            KpiPeriodType.Quarter when query.PeriodIndex is >= 1 and <= 4 =>
                KpiPeriod.QuarterMonths(query.PeriodIndex),
            _ => (0, 0)
        };
    }

    /// No global grant → subject must be among the viewer's visible users (for users)
    /// or visible agencies (otherwise).
    private async Task<bool> IsVisibleAsync(KpiSubjectKind subjectKind, int subjectId, int currentUserId)
    {
        // A global grant skips the lookup of visible subjects.
        if (await _visibility.CanViewAllAsync(currentUserId))
            return true;

        // Any subject kind other than User is checked against the visible agencies.
        return subjectKind == KpiSubjectKind.User
            ? (await _visibility.GetVisibleUserIdsAsync(currentUserId)).Contains(subjectId)
            : (await _visibility.GetVisibleAgencyIdsAsync(currentUserId)).Contains(subjectId);
    }

    private async Task<string> GetSubjectNameAsync(KpiSubjectKind subjectKind, int subjectId)
    {
        if (subjectKind == KpiSubjectKind.User)
        {
            // A missing user or a null name both yield an empty string rather than null.
            return await _userRepository.QueryAll().Where(u => u.Id == subjectId)
                .Select(u => u.FullName ?? "").FirstOrDefaultAsync() ?? "";
        }

        return await _agencyRepository.QueryAll().Where(a => a.Id == subjectId)
            .Select(a => a.Name ?? "").FirstOrDefaultAsync() ?? "";
    }

    /// <summary>
    /// Rounding away from zero turns 2.345 into 2.35, where banker's rounding would give 2.34.
    /// </summary>
    private static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Four decimals are kept for ratio values and ratio targets.
    /// </summary>
    private static decimal Round4(decimal value) => Math.Round(value, 4, MidpointRounding.AwayFromZero);
}
