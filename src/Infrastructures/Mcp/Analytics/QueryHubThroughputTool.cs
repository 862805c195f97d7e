/*
 * Exposes hub throughput, the inbound and outbound scans at sorting hubs, as an analytics tool
 * over topic "hubs". After the plan builds, the tool reads the configured hub ids from AppConfig
 * and refuses to run while that list is empty. Next it checks fact freshness, executes the plan
 * and returns rows with warnings. HubsOfLastLoad pulls the hub list recorded in the last
 * successful load message. AddWarnings compares that list with the current config to flag data
 * loaded for a different set of hubs, then adds notes driven by diagnostic counters, the chosen
 * metrics and whether chieu is used.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Lada.Framework.Infrastructures.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// Has no DateField, because the period always applies to the day goods pass the hub.
/// </summary>
public sealed class QueryHubThroughputInput
{
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    public List<string>? GroupBy { get; set; }
    public Dictionary<string, object?>? Filters { get; set; }
    public List<string>? Metrics { get; set; }
    public List<decimal>? WeightBins { get; set; }
    public int Page { get; set; } = 1;
    /// <summary>
    /// Defaults give page 1 of up to 1000 rows when paging is omitted.
    /// </summary>
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}

public sealed class QueryHubThroughputTool : AnalyticsMcpTool<QueryHubThroughputInput>
{
    /// <summary>
    /// Public so other code can refer to this tool by name.
    /// </summary>
    public const string ToolName = "query_hub_throughput";

    public QueryHubThroughputTool()
        : base(
            name: ToolName,
            title: "Sản lượng qua trung tâm khai thác",
            description:
                "Sản lượng qua trung tâm khai thác từ bản chụp đêm (T−1): lượt hàng ĐẾN (nhận vào kho) và RỜI " +
                "(chuyển tới bưu cục kế tiếp) tại các trung tâm ở describe_catalog lists.trung_tam_khai_thac. " +
                "Nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn chỉ tiêu (metrics) — mã lấy từ " +
                "describe_catalog topic hubs; kỳ from_date..to_date (YYYY-MM-DD, tối đa 400 ngày) theo ngày hàng " +
                "qua kho. Bỏ trống metrics = so_van_don_qua, so_luot, tong_kg, so_van_don_bq_ngay, " +
                "thoi_gian_luu_kho_bq_gio. chieu = den | di; nguon là bưu cục gửi của vận đơn (nơi hàng xuất phát), " +
                "không phải chặng liền trước. so_van_don_bq_ngay, so_van_don_p50_ngay, so_van_don_p90_ngay " +
                "gộp số lượt theo ngày TRONG từng nhóm rồi mới bình quân / phân vị trên các ngày có hàng — nhóm " +
                "theo chieu để có số vận đơn đến (hoặc rời) một ngày. thoi_gian_luu_kho_* là giờ từ lượt đến tới " +
                "lượt rời. Giờ cắt hàng chưa có. Kết quả như query_shipments: rows[], totals, period, freshness, " +
                "page, page_size, total_rows, contract; order_by \"mã asc|desc\". Đọc warnings[] trước khi trích " +
                "số. Chỉ đọc, không dữ liệu cá nhân. Cần role Analytics.Read, scope analytics:read.\n" +
                "EN: Throughput of the sorting hubs — inbound/outbound scans per hub, day or month, origin office " +
                "and weight band; shipments per day (mean, median, p90 over days with traffic) and dwell hours " +
                "between inbound and outbound. No personal data.\n" +
                "Ví dụ: {\"from_date\":\"2026-03-01\",\"to_date\":\"2026-05-31\",\"group_by\":[\"trung_tam\",\"chieu\"],\"metrics\":[\"so_van_don_qua\",\"so_van_don_bq_ngay\",\"so_van_don_p90_ngay\",\"thoi_gian_luu_kho_p50_gio\"]} · " +
                "{\"from_date\":\"2025-09-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"thang\",\"trung_tam\"],\"filters\":{\"chieu\":\"den\"}}")
    {
    }

    protected override async Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryHubThroughputInput input,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Passed into the request so the engine builds the plan with this setting.
        var exposePersonCodes = await AnalyticsFactQuery.ExposePersonCodesAsync(services);
        var build = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "hubs",
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            GroupBy = input.GroupBy,
            Filters = input.Filters,
            Metrics = input.Metrics,
            WeightBins = input.WeightBins,
            Page = input.Page,
            PageSize = input.PageSize,
            OrderBy = input.OrderBy,
            ExposePersonCodes = exposePersonCodes,
        });
        // Invalid arguments are reported before the hub configuration is even read.
        if (!build.Success)
            return AnalyticsFactQuery.BuildFailure(build);

        var plan = build.Plan!;
        // The empty-string default means a missing key is handled the same as an empty list.
        var configRaw = await services.GetRequiredService<IAppConfigService>()
            .GetConfigValueAsync("Analytics.HubAgencyIds", string.Empty);
        var configured = AnalyticsHubEventFactBuilder.ParseHubIds(configRaw);
        // Without configured hubs there is nothing to report, so the tool fails with NO_DATA
        // instead of querying.
        if (configured.Count == 0)
            return McpToolOutcome.Fail("NO_DATA",
                "Chưa khai trung tâm khai thác nào (AppConfig Analytics.HubAgencyIds rỗng) — nhờ quản trị khai " +
                "Id đơn vị trên màn Cấu hình hệ thống rồi bấm analytics-nap-lai-400-ngay ở trang Tác vụ nền.");

        // Must produce either a failure or non-null freshness, which AddWarnings needs.
        var (freshness, freshnessFailure) = await AnalyticsFactQuery.FreshnessAsync(services,
            "hubs", "Fact lượt qua trung tâm", cancellationToken);
        if (freshnessFailure != null)
            return freshnessFailure;

        var executor = services.GetRequiredService<IAnalyticsQueryExecutor>();
        var result = await executor.ExecuteAsync(plan, cancellationToken);
        // A copy, so the plan's own warning list stays unchanged.
        var warnings = new List<string>(plan.Warnings);
        AddWarnings(warnings, plan, result, freshness!, configured);
        var outcome = McpToolOutcome.Ok(
            AnalyticsFactQuery.ToData(plan, result, freshness!, null),
            warnings,
            nextSteps: null);
        // Number of rows in this page only.
        outcome.RowCount = result.Rows.Count;
        return outcome;
    }

    /// <summary>Id trung tâm loader đã nạp (từ thông điệp nạp gần nhất) — null nếu lượt gần nhất lỗi.</summary>
    public static IReadOnlyList<int>? HubsOfLastLoad(AnalyticsTopicFreshness freshness)
    {
        // A failed or silent last load yields null, and the config-mismatch warning is then
        // skipped.
        if (freshness.LastStatus != "success" || string.IsNullOrEmpty(freshness.LastMessage))
            return null;
        // Finds a "hubs=" segment at the start of the message or after a ';'. For example,
        // "...;hubs=12,5;..." captures "12,5".
        var m = LoadedHubs.Match(freshness.LastMessage);
        // "none" becomes an empty string, so a load that ran with no hubs gives a parsed list
        // rather than null; no match gives null.
        return m.Success
            ? AnalyticsHubEventFactBuilder.ParseHubIds(m.Groups[1].Value == "none" ? string.Empty : m.Groups[1].Value)
            : null;
    }

    /// <summary>
    /// Built once and shared by every call.
    /// </summary>
    private static readonly Regex LoadedHubs = new(@"(?:^|;)hubs=([^;]*)", RegexOptions.CultureInvariant);

    private static void AddWarnings(
        List<string> warnings,
        AnalyticsQueryPlan plan,
        AnalyticsQueryResult result,
        AnalyticsTopicFreshness freshness,
        IReadOnlyList<int> configured)
    {
        // A missing counter reads as 0 and suppresses its warning.
        long Diag(string code) => result.Diagnostics.TryGetValue(code, out var value) ? value : 0;
        var knobs = plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes)
            .ToHashSet(StringComparer.Ordinal);
        // Metric codes are kept apart from dimensions because several warnings depend on which
        // metrics were requested.
        var metricCodes = plan.Metrics.Select(m => m.Code).ToHashSet(StringComparer.Ordinal);
        var total = Diag("rows");

        var loaded = HubsOfLastLoad(freshness);
        // Both lists are sorted first, so the order in the config does not matter. Loaded 12,5
        // against configured 5,12 matches, while loaded 5 against 5,12 warns. Duplicates count, so
        // 5,5,12 against 5,12 also warns.
        if (loaded != null && !loaded.OrderBy(i => i).SequenceEqual(configured.OrderBy(i => i)))
            warnings.Add($"Danh sách trung tâm đã đổi sau lượt nạp gần nhất (AppConfig {string.Join(",", configured)}, " +
                $"dữ liệu đang theo {(loaded.Count == 0 ? "chưa khai" : string.Join(",", loaded))}) — nhờ quản trị " +
                "bấm analytics-nap-lai-400-ngay, hoặc đợi đêm nay.");

        AnalyticsFactQuery.AddCommonWarnings(warnings, plan, result, freshness, total,
            "Không có lượt nào qua trung tâm khớp kỳ và bộ lọc.");

        // Counts scans whose log lacks a unit. For these, the hub is taken from the operator's
        // current unit, so someone who has moved units shifts their scans to the new unit.
        if (Diag("by_actor") > 0)
            warnings.Add($"{Diag("by_actor")}/{total} lượt có nhật ký kho không ghi đơn vị (mọi lượt từ " +
                "23/05/2026 — AN-25) — trung tâm suy từ " +
                "đơn vị HIỆN TẠI của người thao tác (khớp ~99 % trên dữ liệu còn ghi); người đã chuyển " +
                "đơn vị thì lượt của họ theo đơn vị mới.");

        // Per-day metrics merge inbound and outbound scans unless chieu is grouped or filtered on.
        if (plan.Metrics.Any(m => m.PerPair) && !knobs.Contains("chieu"))
            warnings.Add("Chỉ tiêu theo ngày đang gộp CẢ lượt đến lẫn lượt rời — nhóm hoặc lọc theo chieu để có " +
                "số vận đơn đến (hoặc rời) một ngày.");
        // A shipment that both arrives and leaves in the period adds its weight twice unless chieu
        // separates the two directions.
        if (metricCodes.Contains("tong_kg") && !knobs.Contains("chieu"))
            warnings.Add("tong_kg cộng kg theo từng lượt: vận đơn vừa đến vừa rời trong kỳ tính hai lần — " +
                "nhóm hoặc lọc theo chieu.");

        // Dwell-time exclusions matter only when a thoi_gian_luu_kho metric was requested.
        if (metricCodes.Any(m => m.StartsWith("thoi_gian_luu_kho", StringComparison.Ordinal)))
        {
            if (Diag("for_delivery") > 0)
                warnings.Add($"{Diag("for_delivery")} lượt đến kết thúc vì hàng được gán giao tại trung tâm " +
                    "(phát thẳng) — không vào thời gian " +
                    "lưu kho (chỉ tính lượt rời bằng chuyển tiếp).");
            if (Diag("open_inbound") > 0)
                warnings.Add($"{Diag("open_inbound")} lượt đến chưa có lượt rời hay gán giao sau nó (hàng còn trong kho, " +
                    "hoặc thiếu quét) — không vào thời gian lưu kho.");
        }

        // Added regardless of dimensions, because outbound scans without an earlier inbound scan
        // affect the scan counts themselves.
        if (Diag("without_inbound") > 0)
            warnings.Add($"{Diag("without_inbound")}/{total} lượt rời không có lượt đến trước đó tại cùng trung " +
                "tâm (hàng đi thẳng hoặc thiếu quét nhập).");
        // Origin office, origin branch, destination office and weight band come from the shipment
        // fact, so missing shipments matter only when one of these is used.
        if (knobs.Overlaps(["nguon", "chi_nhanh_nguon", "buu_cuc_nhan", "bac_can"]) && Diag("not_in_fact") > 0)
            warnings.Add($"{Diag("not_in_fact")}/{total} lượt thuộc vận đơn không có trong fact vận đơn " +
                "(đơn đã xoá) → bưu cục / mức cân = null.");
        // Applies only to the origin-branch dimension; grouping by nguon still shows the office
        // itself.
        if (knobs.Contains("chi_nhanh_nguon") && Diag("source_no_branch") > 0)
            warnings.Add($"{Diag("source_no_branch")}/{total} lượt có bưu cục gửi KHÔNG thuộc chi nhánh nào (AN-16) → " +
                "chi_nhanh_nguon = null; nhóm theo nguon để thấy đơn vị đó.");
    }
}
