using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.Services.Kpi;

namespace Soldevel.BackEnd.Infrastructures.Services.Dashboards.Providers;

/// <summary>
/// Bảng tổng quan tiến độ KPI trong tháng — gọi <see cref="IKpiProgressService"/>
/// (1 đường truy vấn duy nhất cho tiến độ).
///
/// Bảng hiển thị cả PHẦN CHƯA CÓ SỐ để người xem phân biệt điểm tạm thời vs điểm
/// khả dụng đúng nghĩa.
///
/// Lọc tháng/năm do <c>KpiWidgetPeriod</c> quyết định từ widget setting, mặc định tháng hiện tại.
/// Không có quyền xem KPI → chỉ trả khung rỗng (<c>hasAccess=false</c>), không văng lỗi.
/// </summary>
public class KpiTeamProgressProvider : IWidgetDataProvider
{
    private const int DefaultTopN = 8;
    private const int MinTopN = 3;
    private const int MaxTopN = 30;

    // Sắp theo "cần ưu tiên xử lý" (mặc định widget quản lý) — hoặc theo điểm hiệu lực.
    private const string SortByAttention = "attention";
    private const string SortByScore = "score";

    private const string ProgressPageUrl = "/theo-doi-kpi";

    private readonly IKpiProgressService _progressService;
    private readonly IKpiVisibilityResolver _visibility;

    public KpiTeamProgressProvider(IKpiProgressService progressService, IKpiVisibilityResolver visibility)
    {
        _progressService = progressService;
        _visibility = visibility;
    }

    public string Code => "kpi.team-progress";

    public async Task<object?> GetDataAsync(WidgetDataContext context)
    {
        var (year, month) = KpiWidgetPeriod.Resolve(context.Settings, DateTimeOffset.Now);
        var topN = Math.Clamp(context.Settings.GetInt("TopN", DefaultTopN), MinTopN, MaxTopN);
        // Any SortBy value other than "score" falls back to attention ordering.
        var sortBy = context.Settings.GetString("SortBy", SortByAttention);

        var hasAccess = await _visibility.CanReadKpiAsync(context.UserId);
        if (!hasAccess)
        {
            return NoAccess(year, month);
        }

        var currentUser = new CurrentUser
        {
            UserId = context.UserId,
            UserName = context.UserName,
            Roles = new List<string>(),
        };

        // No subject filter is sent; which subjects come back is decided by the progress service's
        // scoping for this user.
        var subjects = await _progressService.GetProgressAsync(
            new KpiProgressQuery { PeriodYear = year, PeriodMonth = month },
            currentUser);

        // Widget "Tổng quát" = tổng quan theo đơn vị: bỏ dòng Person của CHÍNH người đang đăng nhập
        // (đã có widget cá nhân kpi.my-progress riêng). Không đổi scoping của IKpiProgressService,
        // chỉ ẩn thêm đúng dòng này khi hiển thị.
        var rows = subjects
            .Where(subject => !(subject.SubjectKind == KpiSubjectKind.Person && subject.SubjectId == context.UserId))
            .Select(ToTeamRow)
            .ToList();

        // Mặc định (attention): ai còn nhiều indicator "chưa có số" lên đầu, hoà thì điểm thấp
        // hơn lên trước, rồi theo tên. Chọn "score" thì xếp theo điểm hiệu lực.
        var sorted = Sort(rows, sortBy).ToList();
        // Averages and counts in the gauge use all rows, not just the TopN displayed.
        var displayed = sorted.Take(topN).ToList();
        // Completion% bình quân CHỈ trên các chủ thể ĐẠT ĐỦ toàn bộ (PendingCount=0) và có điểm:
        // điểm của chủ thể còn thiếu số chỉ là điểm tạm thời, không tính vào trung bình.
        var completed = rows.Where(row => row.PendingCount == 0 && row.TotalScore.HasValue).ToList();

        return new
        {
            columns = new object[]
            {
                new { field = nameof(TeamRow.SubjectName), displayName = "Chủ thể", type = "text" },
                new { field = nameof(TeamRow.TotalScore), displayName = "Điểm", type = "number" },
                new { field = nameof(TeamRow.PendingCount), displayName = "Chưa có số", type = "number" },
            },
            rows = displayed,
            total = rows.Count,
            viewAllUrl = ProgressPageUrl,
            hasAccess = true,
            year,
            month,
            gaugeCaption = KpiWidgetPeriod.Label(year, month),
            gauge = new
            {
                totalSubjects = rows.Count,
                provisionalCount = rows.Count(row => row.PendingCount > 0),
                pendingIndicatorCount = rows.Sum(row => row.PendingCount),
                averageCompletionPercent = completed.Count == 0
                    ? (decimal?)null
                    : Math.Round(completed.Average(row => row.TotalScore!.Value), 2, MidpointRounding.AwayFromZero),
                completedSubjects = completed.Count,
                hasMore = rows.Count > displayed.Count,
            },
        };
    }

    private static object NoAccess(int year, int month) => new
    {
        columns = Array.Empty<object>(),
        rows = Array.Empty<object>(),
        total = 0,
        viewAllUrl = (string?)null,
        hasAccess = false,
        year,
        month,
        gaugeCaption = KpiWidgetPeriod.Label(year, month),
        gauge = (object?)null,
    };

    private static IEnumerable<TeamRow> Sort(IEnumerable<TeamRow> rows, string sortBy)
    {
        if (string.Equals(sortBy, SortByScore, StringComparison.OrdinalIgnoreCase))
        {
            return rows
                .OrderByDescending(row => row.TotalScore.HasValue) // chủ thể có điểm khả dụng trước
                .ThenByDescending(row => row.TotalScore.GetValueOrDefault())
                .ThenBy(row => row.SubjectName, StringComparer.CurrentCultureIgnoreCase);
        }

        // Mặc định "attention": nhiều indicator chưa có số nhất lên đầu, rồi điểm thấp trước;
        // không có điểm hiệu lực → xếp cuối trong nhóm.
        return rows
            .OrderByDescending(row => row.PendingCount)
            .ThenBy(row => row.TotalScore.GetValueOrDefault(decimal.MaxValue))
            .ThenBy(row => row.SubjectName, StringComparer.CurrentCultureIgnoreCase);
    }

    private static TeamRow ToTeamRow(KpiProgressSubjectItem subject)
    {
        var total = subject.Items.Count;
        var scoreableCount = total - subject.PendingCount;

        return new TeamRow
        {
            SubjectKind = (int)subject.SubjectKind,
            SubjectKindStr = subject.SubjectKind == KpiSubjectKind.Unit ? "Đơn vị" : "Nhân viên",
            SubjectId = subject.SubjectId,
            SubjectName = subject.SubjectName,
            TotalScore = scoreableCount > 0 ? subject.TotalScore : null,
            TotalWeight = subject.TotalWeight,
            MetricCount = total,
            PendingCount = subject.PendingCount,
            IsProvisional = subject.PendingCount > 0 && scoreableCount > 0,
        };
    }

    private class TeamRow
    {
        public int SubjectKind { get; set; }
        public int SubjectId { get; set; }
        public string SubjectName { get; set; } = string.Empty;
        public string SubjectKindStr { get; set; } = string.Empty;
        public decimal? TotalScore { get; set; }
        public decimal TotalWeight { get; set; }
        public int MetricCount { get; set; }
        public int PendingCount { get; set; }
        public bool IsProvisional { get; set; }
    }
}
