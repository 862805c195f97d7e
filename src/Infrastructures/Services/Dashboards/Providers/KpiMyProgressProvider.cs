/*
 * Supplies the personal KPI widget with the signed-in user's own scores for one month. It resolves
 * the year/month and row limit from the widget settings, checks that the user may read KPI data,
 * then asks the progress service for the Person subject matching the user's id and picks that
 * subject from the answer. The subject's items are ordered so unreported and lowest-completion
 * metrics come first, trimmed to TopN rows, and returned with score, pending and weight figures. A
 * user without access gets the same field layout filled with empty values.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// KPI cá nhân (người đang đăng nhập) trong tháng, gọi <see cref="IKpiProgressService"/>
/// lọc theo chính userId đang đăng nhập.
///
/// Tháng/năm do <c>KpiWidgetPeriod</c> quyết định từ widget setting, mặc định tháng hiện tại.
/// Chỉ cần cho phép xem KPI (<see cref="IKpiVisibilityResolver.CanReadKpiAsync"/>).
/// Khi không có quyền xem KPI → empty state (<c>hasAccess=false</c>).
/// </summary>
public class KpiMyProgressProvider : IWidgetDataProvider
{
    /// <summary>
    /// TopN defaults to 5 and is clamped to 3..20, so a setting of 1 shows 3 rows and 50 shows 20.
    /// </summary>
    private const int DefaultTopN = 5;
    private const int MinTopN = 3;
    private const int MaxTopN = 20;

    private const string ProgressPageUrl = "/theo-doi-kpi";

    private readonly IKpiProgressService _progressService;
    private readonly IKpiVisibilityResolver _visibility;

    public KpiMyProgressProvider(IKpiProgressService progressService, IKpiVisibilityResolver visibility)
    {
        _progressService = progressService;
        _visibility = visibility;
    }

    public string Code => "kpi.my-progress";

    public async Task<object?> GetDataAsync(WidgetDataContext context)
    {
        var (year, month) = KpiWidgetPeriod.Resolve(context.Settings, DateTimeOffset.Now);
        var topN = Math.Clamp(context.Settings.GetInt("TopN", DefaultTopN), MinTopN, MaxTopN);

        // Access is checked before any progress query, so a user without KPI rights never triggers
        // one.
        var hasAccess = await _visibility.CanReadKpiAsync(context.UserId);
        if (!hasAccess) return NoAccess(year, month);

        // The progress service takes a CurrentUser, which is built here from the context's id and
        // name with an empty role list.
        var currentUser = new CurrentUser
        {
            UserId = context.UserId,
            UserName = context.UserName,
            Roles = new List<string>(),
        };

        var rawSubjects = await _progressService.GetProgressAsync(new KpiProgressQuery
        {
            PeriodYear = year,
            PeriodMonth = month,
            SubjectKind = Lada.Framework.Data.Enums.KpiSubjectKind.Person,
            SubjectId = context.UserId,
        }, currentUser);

        // Chọn đúng subject Person của chính người đang đăng nhập.
        var subject = rawSubjects.FirstOrDefault(subject => subject.SubjectKind == Lada.Framework.Data.Enums.KpiSubjectKind.Person && subject.SubjectId == context.UserId);

        // When no matching subject comes back, the item list is empty and every count below is
        // zero.
        var allItems = subject?.Items ?? new List<KpiProgressItem>();
        var totalEntryCount = allItems.Count;
        var pendingCount = subject?.PendingCount ?? 0;
        // For example, 6 items with PendingCount 2 leave 4 scoreable; a score is reported only
        // when this value is above zero.
        var scoreableCount = totalEntryCount - pendingCount;

        var rows = SortForNarrowSpace(allItems)
            .Take(topN)
            .Select(ToRow)
            .ToList();

        // subject! cannot be null here, because scoreableCount > 0 requires items taken from a
        // non-null subject. With no scoreable items, both score fields are null rather than
        // showing a score built only from pending entries. total counts all entries, while rows
        // holds at most TopN.
        return new
        {
            totalScore = scoreableCount > 0 ? subject!.TotalScore : (decimal?)null,
            maxScore = 100m,
            fillObjectiveRate = scoreableCount > 0 ? subject!.TotalScore : (decimal?)null,
            gaugeCaption = $"Điểm KPI {KpiWidgetPeriod.Label(year, month)}",
            hasAccess = true,
            year,
            month,
            hasData = totalEntryCount > 0,
            totalEntryCount,
            pendingCount,
            totalWeight = subject?.TotalWeight ?? 0m,
            hasNonFullWeight = pendingCount > 0,
            rows,
            total = totalEntryCount,
            viewAllUrl = ProgressPageUrl,
        };
    }

    /// <summary>
    /// Mirrors the field names of the normal result so the client reads one shape, with hasAccess
    /// false, zero counts, no rows and no link.
    /// </summary>
    private static object NoAccess(int year, int month) => new
    {
        totalScore = (decimal?)null,
        maxScore = 100m,
        fillObjectiveRate = (decimal?)null,
        gaugeCaption = $"Điểm KPI {KpiWidgetPeriod.Label(year, month)}",
        hasAccess = false,
        year,
        month,
        hasData = false,
        totalEntryCount = 0,
        pendingCount = 0,
        totalWeight = 0m,
        hasNonFullWeight = false,
        rows = new List<object>(),
        total = 0,
        viewAllUrl = (string?)null,
    };

    /// <summary>
    /// Chỉ số chưa có số lên trước, rồi completion hiệu lực tăng dần (thấp nhất trước),
    /// tie-break mã chỉ số A-Z.
    /// </summary>
    private static IEnumerable<KpiProgressItem> SortForNarrowSpace(IEnumerable<KpiProgressItem> items)
        => items
            .OrderByDescending(item => item.ActualValue == null)
            .ThenBy(item => item.CappedCompletionPercent)
            .ThenBy(item => item.MetricCode, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SourceType and Status are cast to int so each row carries their numeric values.
    /// </summary>
    private static object ToRow(KpiProgressItem item) => new
    {
        item.AssignmentId,
        item.MetricCode,
        item.MetricName,
        item.Unit,
        item.TargetValue,
        item.ActualValue,
        item.CompletionPercent,
        item.CappedCompletionPercent,
        item.Weight,
        item.WeightedScore,
        item.Note,
        sourceType = (int)item.SourceType,
        status = (int)item.Status,
    };
}
