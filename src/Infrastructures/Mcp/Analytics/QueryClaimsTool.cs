/*
 * Exposes the claims analytics topic as a tool that returns only case counts.
 * ExecuteAnalyticsAsync copies the caller's arguments into an AnalyticsQueryRequest for topic
 * "claims" and builds a plan. It then checks how fresh the claims fact is, runs the plan through
 * the registered IAnalyticsQueryExecutor, and wraps rows, totals and freshness into an Ok outcome.
 * A build error or a freshness failure returns early, before the executor is resolved. AddWarnings
 * reads the executor's diagnostic counters and adds a note only when the chosen dimensions would
 * show the gap that counter measures.
 */
using System.Text.Json.Serialization;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// Every property is copied unchanged into AnalyticsQueryRequest, so date parsing, range limits and
/// metric defaults are left to AnalyticsQueryEngine.Build rather than checked here.
/// </summary>
public sealed class QueryClaimsInput
{
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    /// <summary>
    /// Picks which claim date the from/to period applies to; the tool description lists gui as the
    /// default and giai_quyet as the alternative.
    /// </summary>
    public string? DateField { get; set; }
    public List<string>? GroupBy { get; set; }
    public Dictionary<string, object?>? Filters { get; set; }
    public List<string>? Metrics { get; set; }
    /// <summary>
    /// Custom band boundaries for the bac_can dimension; when null, the description says default
    /// bands are used.
    /// </summary>
    public List<decimal>? WeightBins { get; set; }
    public int Page { get; set; } = 1;
    /// <summary>
    /// Used when the caller omits paging, so an argument-less call asks for page 1 of up to 1000
    /// rows.
    /// </summary>
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}

public sealed class QueryClaimsTool : AnalyticsMcpTool<QueryClaimsInput>
{
    public const string ToolName = "query_claims";

    /// <summary>
    /// The description is the caller-facing contract: it lists accepted codes, default metrics, the
    /// result shape and sample arguments, so renaming codes in the claims topic needs a matching
    /// edit here.
    /// </summary>
    public QueryClaimsTool()
        : base(
            name: ToolName,
            title: "Tổng hợp khiếu nại (số vụ)",
            description:
                "Khiếu nại của khách từ bản chụp đêm (T−1) — CHỈ SỐ VỤ: hệ thống KHÔNG lưu tiền bồi thường, " +
                "tiền hỗ trợ hay bên lỗi. Nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn chỉ tiêu " +
                "(metrics) — mã lấy từ describe_catalog topic claims. Kỳ from_date..to_date (YYYY-MM-DD, tối đa " +
                "400 ngày) theo date_field: gui (mặc định) | giai_quyet. Bỏ trống metrics = so_vu, " +
                "so_van_don_lien_quan, so_vu_da_giai_quyet. loai_su_co: hu_hong, mat, cham, thai_do, cuoc_phi, " +
                "khac. Khiếu nại không ghi đơn vị: chi_nhanh_gui / buu_cuc_gui / chi_nhanh_nhan / buu_cuc_nhan " +
                "suy qua vận đơn của nó. Gồm cả khiếu nại khách đã huỷ (lọc trang_thai để loại). bac_can dùng " +
                "mốc mặc định hoặc weight_bins. Kết quả như query_shipments: rows[], totals, period, freshness, " +
                "page, page_size, total_rows, contract; order_by \"mã asc|desc\". Đọc warnings[] trước khi " +
                "trích số. Chỉ đọc, không dữ liệu cá nhân (không nội dung khiếu nại, không khách). Cần role " +
                "Analytics.Read, scope analytics:read.\n" +
                "EN: Customer complaint COUNTS by month, type (damaged, lost, late, staff attitude, fee, other), " +
                "status, origin/destination office of the shipment and weight band — no compensation amounts (not recorded). " +
                "No personal data.\n" +
                "Ví dụ: {\"from_date\":\"2025-09-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"thang\",\"loai_su_co\"]} · " +
                "{\"from_date\":\"2026-07-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"chi_nhanh_nhan\"],\"filters\":{\"loai_su_co\":[\"hu_hong\",\"mat\"]},\"metrics\":[\"so_vu\",\"thoi_gian_giai_quyet_bq_gio\"]}")
    {
    }

    protected override async Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryClaimsInput input,
        IServiceProvider services,
        CancellationToken cancellationToken)
    {
        // Resolved before Build so the flag is part of the request and the engine plans with it.
        var exposePersonCodes = await AnalyticsFactQuery.ExposePersonCodesAsync(services);
        var build = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "claims",
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            DateField = input.DateField,
            GroupBy = input.GroupBy,
            Filters = input.Filters,
            Metrics = input.Metrics,
            WeightBins = input.WeightBins,
            Page = input.Page,
            PageSize = input.PageSize,
            OrderBy = input.OrderBy,
            ExposePersonCodes = exposePersonCodes,
        });
        // Returns the engine's failure as the outcome before any freshness lookup or query runs.
        if (!build.Success)
            return AnalyticsFactQuery.BuildFailure(build);

        // Build succeeded, so Plan is expected to be set; the null-forgiving operator relies on
        // that.
        var plan = build.Plan!;
        // A non-null failure outcome stops here; otherwise freshness is used non-null below.
        var (freshness, freshnessFailure) = await AnalyticsFactQuery.FreshnessAsync(services,
            "claims", "Fact khiếu nại", cancellationToken);
        if (freshnessFailure != null)
            return freshnessFailure;

        var executor = services.GetRequiredService<IAnalyticsQueryExecutor>();
        var result = await executor.ExecuteAsync(plan, cancellationToken);
        // Copies plan.Warnings so the warnings appended below never change the plan's own list.
        var warnings = new List<string>(plan.Warnings);
        AddWarnings(warnings, plan, result, freshness!);
        var outcome = McpToolOutcome.Ok(
            AnalyticsFactQuery.ToData(plan, result, freshness!, null),
            warnings,
            nextSteps: null);
        // Counts only the rows of the returned page, not the total rows that match.
        outcome.RowCount = result.Rows.Count;
        return outcome;
    }

    private static void AddWarnings(
        List<string> warnings,
        AnalyticsQueryPlan plan,
        AnalyticsQueryResult result,
        AnalyticsTopicFreshness freshness)
    {
        // A counter the executor did not report reads as 0, so its warning is never added.
        long Diag(string code) => result.Diagnostics.TryGetValue(code, out var value) ? value : 0;
        // Collects every dimension the caller grouped or filtered by. The data-gap warnings below
        // fire only when one of these would expose the gap.
        var knobs = plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes)
            .ToHashSet(StringComparer.Ordinal);
        // The "rows" counter is the denominator in the "n/total" messages, for example 12/340.
        var total = Diag("rows");

        AnalyticsFactQuery.AddCommonWarnings(warnings, plan, result, freshness, total,
            "Không có khiếu nại nào khớp kỳ, date_field và bộ lọc.");

        // Cancelled claims are counted unless trang_thai is grouped or filtered on. For example,
        // cancelled = 5 with no trang_thai produces a note citing 5.
        if (Diag("cancelled") > 0 && !knobs.Contains("trang_thai"))
            warnings.Add($"Kết quả gồm {Diag("cancelled")} khiếu nại khách đã huỷ (trang_thai = da_huy) — lọc trang_thai nếu chỉ muốn vụ thật.");

        // Office and weight-band values for a claim come from its shipment, so both of the next
        // warnings apply only when one of these dimensions is in use.
        var attributesOrder = knobs.Overlaps(["chi_nhanh_gui", "buu_cuc_gui", "chi_nhanh_nhan", "buu_cuc_nhan", "bac_can"]);
        if (attributesOrder && Diag("no_order") > 0)
            warnings.Add($"{Diag("no_order")}/{total} khiếu nại không gắn vận đơn → bưu cục / chi nhánh / mức cân = null.");
        if (attributesOrder && Diag("order_not_in_fact") > 0)
            warnings.Add($"{Diag("order_not_in_fact")}/{total} khiếu nại gắn vận đơn không có trong fact vận đơn (đơn đã xoá hoặc ngoài 400 ngày) → bưu cục / mức cân = null.");
        // Branch gaps are reported per side, each only when that side's branch dimension is
        // present.
        if (knobs.Contains("chi_nhanh_gui") && Diag("source_no_branch") > 0)
            warnings.Add($"{Diag("source_no_branch")}/{total} khiếu nại có bưu cục gửi KHÔNG thuộc chi nhánh nào (AN-16) → chi_nhanh_gui = null; nhóm theo buu_cuc_gui để thấy đơn vị đó.");
        if (knobs.Contains("chi_nhanh_nhan") && Diag("dest_no_branch") > 0)
            warnings.Add($"{Diag("dest_no_branch")}/{total} khiếu nại có bưu cục nhận KHÔNG thuộc chi nhánh nào (AN-16) → chi_nhanh_nhan = null; nhóm theo buu_cuc_nhan để thấy đơn vị đó.");
    }
}
