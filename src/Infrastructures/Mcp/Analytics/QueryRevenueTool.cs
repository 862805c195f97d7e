/*
 * Answers the query_revenue tool by building a plan on the revenue topic from the caller's input,
 * checking freshness of the nightly shipments fact, running the plan through the registered
 * executor and returning rows with warnings. Control runs Build, then the freshness lookup, then
 * execution. Either of the first two can end the call early with its own failure outcome.
 * AddWarnings turns executor diagnostics into revenue-specific notes, and most of them appear only
 * when the grouping or filter they concern is in use.
 */
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>Tổng hợp DOANH THU cước/giảm giá/khách/sale theo nhiều góc.</summary>
public sealed class QueryRevenueTool : AnalyticsMcpTool<QueryRevenueInput>
{
    public const string ToolName = "query_revenue";

    /// <summary>
    /// Passes the tool name, a short title and the long bilingual description the client model
    /// reads. Limits such as 6 dimensions and 400 days appear here only as description text, not as
    /// checks in this class.
    /// </summary>
    public QueryRevenueTool()
        : base(
            "query_revenue",
            "Doanh thu cước và giảm giá theo nhóm",
            "Doanh thu cước CHƯA VAT và giảm giá từ bản chụp đêm (T−1), BỎ đơn huỷ: nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn chỉ tiêu (metrics) — mã lấy từ describe_catalog topic revenue. Kỳ from_date..to_date (YYYY-MM-DD, tối đa 400 ngày) lọc theo date_field: tao | lay (mặc định) | giao. Bỏ trống metrics = doanh_thu_cuoc_chua_vat, doanh_thu_niem_yet_tuong_ung, ty_le_giam_bq, so_khach. nhom_giam_gia xếp TỪNG ĐƠN theo tiền giảm ÷ cước niêm yết v1: 0 | 0-10 | 10-20 | 20+ (%, cận trên gồm). chi_nhanh, buu_cuc là bưu cục GỬI (nơi nhận hàng); don_vi_sale là đơn vị ghi doanh số. ty_trong_doanh_thu_10_khach_lon_nhat gộp doanh thu theo khách trong từng nhóm rồi lấy 10 khách lớn nhất (không trả mã khách). Niêm yết v1 chưa gồm phần chênh bảng giá riêng của khách hợp đồng (ước lượng). nhan_vien_kd_ma là mã băm và có thể đang tắt (FORBIDDEN). Hoa hồng chưa có. Kết quả như query_shipments: rows[], totals, period, freshness, page, page_size, total_rows, contract; order_by \"mã asc|desc\". Đọc warnings[] trước khi trích số. Chỉ đọc, không dữ liệu cá nhân. Cần role Analytics.Read, scope analytics:read.\n"
            + "EN: Freight revenue excluding VAT and cancelled shipments, list-price equivalent, discount rate, customers and the share of the top 10 customers, grouped by up to 6 catalog dimensions (month, branch, office, customer type, per-shipment discount band, sales channel, hashed salesperson code). No personal data.\n"
            + "Ví dụ: {\"from_date\":\"2026-07-01\",\"to_date\":\"2026-07-31\",\"group_by\":[\"nhom_giam_gia\"]}"
            + " · {\"from_date\":\"2025-09-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"thang\",\"chi_nhanh\"],\"metrics\":[\"doanh_thu_cuoc_chua_vat\",\"ty_le_giam_bq\",\"ty_trong_doanh_thu_10_khach_lon_nhat\"]}"
            + " · {\"from_date\":\"2026-08-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"loai_khach\",\"kenh_ban\"],\"metrics\":[\"so_khach\",\"doanh_thu_cuoc_chua_vat\"]}")
    {
    }

    protected override async global::System.Threading.Tasks.Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryRevenueInput input,
        global::System.IServiceProvider services,
        global::System.Threading.CancellationToken cancellationToken)
    {
        // Read before Build so the plan knows whether hashed person codes such as nhan_vien_kd_ma
        // may be exposed; the description says they can be FORBIDDEN.
        var exposePersonCodes = await AnalyticsFactQuery.ExposePersonCodesAsync(services).ConfigureAwait(false);
        // No weight bins or histogram are forwarded, so a revenue plan is built only from dates,
        // date field, grouping, filters, metrics, paging and order.
        var build = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "revenue",
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            DateField = input.DateField,
            GroupBy = input.GroupBy,
            Filters = input.Filters,
            Metrics = input.Metrics,
            Page = input.Page,
            PageSize = input.PageSize,
            OrderBy = input.OrderBy,
            ExposePersonCodes = exposePersonCodes,
        });
        // A failed build returns here, before any freshness lookup or query work.
        if (!build.Success)
        {
            return AnalyticsFactQuery.BuildFailure(build);
        }

        var plan = build.Plan!;
        // Freshness is read for the shipments fact, not a revenue topic. A non-null failure ends
        // the call before the plan is executed.
        var (freshness, freshnessFailure) =
            await AnalyticsFactQuery.FreshnessAsync(services, "shipments", "Fact vận đơn", cancellationToken)
                .ConfigureAwait(false);
        if (freshnessFailure is not null)
        {
            return freshnessFailure;
        }

        var executor = services.GetRequiredService<IAnalyticsQueryExecutor>();
        var result = await executor.ExecuteAsync(plan, cancellationToken).ConfigureAwait(false);

        // Plan warnings are copied first, so build-time notes come before the diagnostic ones
        // added below.
        var warnings = new global::System.Collections.Generic.List<string>(plan.Warnings);
        AddWarnings(warnings, plan, result, freshness);
        var outcome = McpToolOutcome.Ok(AnalyticsFactQuery.ToData(plan, result, freshness), warnings);
        // The count comes from the rows the executor returned.
        outcome.RowCount = result.Rows.Count;
        return outcome;
    }

    private static void AddWarnings(
        global::System.Collections.Generic.List<string> warnings,
        AnalyticsQueryPlan plan,
        AnalyticsQueryResult result,
        AnalyticsTopicFreshness freshness)
    {
        // A diagnostic code the executor did not report reads as 0, so each check below is skipped
        // for it.
        long Diag(string code) => result.Diagnostics.TryGetValue(code, out var v) ? v : 0;
        // Holds the codes used either as group_by dimensions or as filters. Ordinal comparison
        // means a code must match exactly, including case.
        var used = new global::System.Collections.Generic.HashSet<string>(
            plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes),
            global::System.StringComparer.Ordinal);
        // Total rows scanned, used as the denominator in each x/y message. For example, 12
        // unbanded shipments out of 500 reads as 12/500.
        var scanned = Diag("rows");

        AnalyticsFactQuery.AddCommonWarnings(warnings, plan, result, freshness, scanned,
            "Không có vận đơn (không huỷ) nào khớp kỳ, date_field và bộ lọc.");

        // Only shown when nhom_giam_gia is grouped or filtered, because otherwise a null band
        // changes no row key.
        if (used.Contains("nhom_giam_gia") && Diag("no_discount_band") > 0)
        {
            warnings.Add($"{Diag("no_discount_band")}/{scanned} đơn không xếp được nhóm giảm giá (cước trước giảm ≤ 0, hoặc dòng nạp trước "
                         + "khi có cột nhóm — nhờ quản trị chạy analytics-nap-lai-400-ngay) → nhom_giam_gia = null.");
        }

        // Tied to no dimension, because discounts above list freight lower revenue in every
        // grouping.
        if (Diag("discount_over_list") > 0)
        {
            warnings.Add($"{Diag("discount_over_list")}/{scanned} đơn có giảm giá lớn hơn cước (cước thực âm) — nằm trong nhóm 20+ và kéo "
                         + "doanh thu của nhóm xuống.");
        }

        if (used.Contains("chi_nhanh") && Diag("source_no_branch") > 0)
        {
            warnings.Add(
                $"{Diag("source_no_branch")}/{scanned} đơn có bưu cục gửi KHÔNG thuộc chi nhánh nào (đơn vị gốc, văn phòng — AN-16) → chi_nhanh = null; nhóm theo buu_cuc để thấy đơn vị đó.");
        }

        // Both chi_nhanh and buu_cuc come from the sending office, so using either one triggers
        // the inferred-office and unknown-office notes.
        if ((used.Contains("chi_nhanh") || used.Contains("buu_cuc"))
            && Diag("source_actor") > 0)
        {
            warnings.Add(
                $"{Diag("source_actor")}/{scanned} đơn chưa ghi bưu cục lấy trên đơn — bưu cục gửi suy từ bưu cục HIỆN TẠI của người bấm lấy.");
        }

        if ((used.Contains("chi_nhanh") || used.Contains("buu_cuc"))
            && Diag("source_none") > 0)
        {
            warnings.Add($"{Diag("source_none")}/{scanned} đơn không xác định được bưu cục gửi → nhóm null.");
        }
    }
}
