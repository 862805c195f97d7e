using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Lada.Framework.Infrastructures.Services;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>DataOut chung cho các tool số liệu có nguồn là analytics_fact_query.</summary>
public sealed class AnalyticsQueryData
{
    /// <summary>Phiên bản hợp đồng — convention OQ-7: in trong DataOut để xem thoại tra ra là số của hợp đồng nào.</summary>
    public string Contract { get; init; } = AnalyticsMcpContract.Stamp;

    public string? Table { get; init; }

    public QueryPeriodView Period { get; init; } = new();
    public QueryFreshnessView Freshness { get; init; } = new();
    public List<string> GroupBy { get; init; } = [];
    public List<string> Metrics { get; init; } = [];
    /// <summary>Mã histogram tham gia truy vấn, null nếu không yêu cầu.</summary>
    public string? HistogramOf { get; init; }
    /// <summary>Nhãn các khoảng khối lượng — chỉ trả khi truy vấn dùng khoảng khối lượng, ngược lại null.</summary>
    public IReadOnlyList<string>? WeightBinLabels { get; init; }
    public List<string> OrderBy { get; init; } = [];
    public int TotalRows { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }

    public JArray Rows { get; init; } = new();

    /// <summary>Dòng tổng cả kỳ.</summary>
    public JObject Totals { get; init; } = new();
}

/// <summary>Kỳ đã chạy — luôn cả hai ngày.</summary>
public sealed class QueryPeriodView
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    /// <summary>Mã chiều ngày.</summary>
    public string DateField { get; init; } = string.Empty;
}

/// <summary>Cờ cộng dịch: CompleteTo = last_loaded_at − 1 ngày (NGÀY VIỆT NAM) — tra quá mốc này thì số còn thiếu hoặc còn tăng.</summary>
public sealed class QueryFreshnessView
{
    public DateTimeOffset? LastLoadedAt { get; init; }
    public string? LastStatus { get; init; }
    public string? CompleteTo { get; init; }
    /// <summary>Mốc lượt nạp lại 400 ngày gần nhất (yyyy-MM-dd); null nếu chưa có.</summary>
    public string? CoverFrom { get; init; }
}

/// <summary>Dàn dựng chung cho các tool số liệu — mọi tool cùng mã chiều/chỉ tiêu, nguồn enum và
/// cách trả lỗi/cảnh báo lấy từ một chỗ để không rẽ nhánh theo từng tool.</summary>
public static class AnalyticsFactQuery
{
    /// <summary>AppConfigs — null/false (mặc định) → trích xuất số liệu (Export) trả số đã che; true → để nguyên.</summary>
    public const string ExposePersonCodesConfigKey = "Analytics.ExposePersonCodes";

    public static async Task<bool> ExposePersonCodesAsync(IServiceProvider services)
    {
        var raw = await services.GetRequiredService<IAppConfigService>()
            .GetConfigValueAsync(ExposePersonCodesConfigKey, "false");
        // Only a trimmed, case-insensitive "true" enables exposure; null, empty or any other value
        // keeps masking on.
        return string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }

    public static McpToolOutcome BuildFailure(AnalyticsQueryBuildResult build)
    {
        // Assumes at least one issue; an empty Issues list would throw here.
        var first = build.Issues[0];
        // With several issues the message gives the count and the first message, and every issue
        // is still listed in errors[].
        var message = build.Issues.Count == 1
            ? first.Message
            : $"{build.Issues.Count} lỗi tham số — xem errors[]. Lỗi đầu: {first.Message}";
        return McpToolOutcome.Fail(first.Code, message,
            build.Issues.Select(i => new McpIssue { Code = i.Code, Field = i.Field, Message = i.Message }));
    }

    /// <summary>Đọc cờ cộng dịch theo topic nguồn. Chưa có lượt nạp thành công hoặc chưa có mốc cover → fail NO_DATA.</summary>
    public static async Task<(AnalyticsTopicFreshness? Freshness, McpToolOutcome? Failure)> FreshnessAsync(
        IServiceProvider services, string loadTopic, string factName, CancellationToken cancellationToken)
    {
        var all = await services.GetRequiredService<IAnalyticsCatalogReader>().ReadFreshnessAsync(cancellationToken);
        // First entry matching the topic; no match or a null LastLoadedAt both fail as NO_DATA.
        var freshness = all.FirstOrDefault(f => f.Topic == loadTopic);
        if (freshness is not { LastLoadedAt: not null })
            return (freshness, McpToolOutcome.Fail("NO_DATA",
                $"{factName} chưa nạp thành công lần nào — job analytics-nap-fact-dem chạy 1:30 sáng; "
                + "lần đầu cần chạy analytics-nap-lai-400-ngay ở trang Tác vụ nền."));
        // Fact — chưa có lượt nạp lại lịch sử = mốc cover rỗng, số lịch sử chưa đủ để trả.
        if (freshness.CoverFrom is null)
            return (freshness, McpToolOutcome.Fail("NO_DATA",
                $"{factName} chưa có lượt nạp lại 400 ngày thành công (analytics-nap-lai-400-ngay) — "
                + "số lịch sử chưa đủ, chưa trả được; nhờ quản trị bấm job đó ở trang Tác vụ nền."));
        // Freshness is returned non-null with LastLoadedAt and CoverFrom set; callers rely on that
        // when calling CompleteTo.
        return (freshness, null);
    }

    /// <summary>Ngày đủ số liệu: ngày Việt Nam của last_loaded_at trừ 1 ngày.</summary>
    public static DateOnly CompleteTo(AnalyticsTopicFreshness freshness)
        => AnalyticsShipmentFactBuilder.VietnamDate(freshness.LastLoadedAt!.Value).AddDays(-1);

    /// <summary>Cảnh báo chung phía cuối mỗi tool: kỳ vượt số đã đủ ngày, số lịch sử còn trước mốc cover, nguồn
    /// rỗng, phân trang. <paramref name="rows"/> truyền TotalRows của lượt đếm, và = result.Rows.Count khi truy vấn được miễn đếm số dòng.</summary>
    public static void AddCommonWarnings(List<string> warnings, AnalyticsQueryPlan plan,
        AnalyticsQueryResult result, AnalyticsTopicFreshness freshness, long rows, string noRowsMessage)
    {
        // Example: loaded at 2025-03-10 01:30 Vietnam time gives complete = 2025-03-09.
        var complete = CompleteTo(freshness);
        // A failed or running latest load still serves the last successful snapshot, so the
        // warning names both runs.
        if (freshness.LastStatus != "success")
            warnings.Add($"Lượt nạp fact gần nhất ({freshness.LastStartedAt:yyyy-MM-dd HH:mm}) "
                         + $"{freshness.LastStatus} — số liệu là bản của lần thành công {freshness.LastLoadedAt:yyyy-MM-dd HH:mm}.");
        if (plan.To > complete)
            warnings.Add($"Số liệu nạp lúc {freshness.LastLoadedAt:yyyy-MM-dd HH:mm} — chỉ đủ tới hết ngày "
                         + $"{complete:yyyy-MM-dd}; từ đó tới {plan.To:yyyy-MM-dd} còn thiếu hoặc còn tăng.");
        // CoverFrom is reduced to its calendar date; a period starting before it reports the gap
        // up to the day before cover.
        if (freshness.CoverFrom is { } cover && plan.From < DateOnly.FromDateTime(cover))
            warnings.Add($"Fact chỉ đủ từ {cover:yyyy-MM-dd} (mốc lượt nạp lại 400 ngày gần nhất) — số từ "
                         + $"{plan.From:yyyy-MM-dd} tới {DateOnly.FromDateTime(cover).AddDays(-1):yyyy-MM-dd} THIẾU; "
                         + "dời from_date hoặc nhờ quản trị chạy lại analytics-nap-lai-400-ngay.");
        // rows is the counted total, or the page row count when counting was skipped, so zero
        // means no data at all.
        if (rows == 0)
            warnings.Add(noRowsMessage);
        // Casts to long keep Page * PageSize from overflowing int. Example: page 2, size 50, 120
        // rows gives rows 51–100 and a hint for page 3.
        if (result.TotalRows > 0 && (long)plan.Page * plan.PageSize < result.TotalRows)
        {
            // 1-based index of the first row on this page.
            var first = (long)(plan.Page - 1) * plan.PageSize + 1;
            // The last page is clamped to TotalRows.
            var last = Math.Min((long)plan.Page * plan.PageSize, result.TotalRows);
            warnings.Add($"Kết quả có {result.TotalRows} dòng, trang {plan.Page} trả dòng {first}–{last} — gọi page={plan.Page + 1} để lấy tiếp.");
        }
        else if (result.TotalRows > 0 && result.Rows.Count == 0)
            warnings.Add($"Trang {plan.Page} vượt quá {result.TotalRows} dòng của kết quả.");
    }

    public static AnalyticsQueryData ToData(AnalyticsQueryPlan plan, AnalyticsQueryResult result,
        AnalyticsTopicFreshness freshness, string? table = null)
        => new()
        {
            Table = table,
            Period = new QueryPeriodView
            {
                From = plan.From.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                To = plan.To.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                DateField = plan.DateField.Code
            },
            Freshness = new QueryFreshnessView
            {
                LastLoadedAt = freshness.LastLoadedAt,
                LastStatus = freshness.LastStatus,
                CompleteTo = CompleteTo(freshness).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                CoverFrom = freshness.CoverFrom is { } cover
                    ? cover.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : null
            },
            GroupBy = plan.GroupBy.Select(d => d.Code).ToList(),
            Metrics = plan.Metrics.Select(m => m.Code).ToList(),
            HistogramOf = plan.Histogram?.Code,
            WeightBinLabels = plan.UsesWeightBins ? plan.WeightBinLabels : null,
            OrderBy = plan.OrderBy.Select(o => o.Key + (o.Value ? " desc" : " asc")).ToList(),
            TotalRows = result.TotalRows,
            Page = plan.Page,
            PageSize = plan.PageSize,
            Rows = new JArray(result.Rows.Select(ToJson)),
            Totals = ToJson(result.Totals)
        };

    /// <summary>Đưa giá trị CLR của dòng kết quả về JSON; giá trị null thành JSON null.</summary>
    public static JObject ToJson(Dictionary<string, object?> row)
    {
        // Null values become explicit JSON nulls so the key stays present in the output.
        var json = new JObject();
        foreach (var (name, value) in row)
            json[name] = value is null ? JValue.CreateNull() : JToken.FromObject(value);
        return json;
    }
}
