/*
 * Answers the query_shipments tool by turning a QueryShipmentsInput into a plan on the shipments
 * topic, checking freshness of the shipments fact, executing the plan and returning rows with
 * warnings. Build failure and freshness failure each return early, in that order, so the query
 * only runs on a valid plan over fresh data. AddWarnings reads executor diagnostics and adds notes
 * on cancelled shipments, old-format addresses, offices without a branch, inferred or unknown
 * offices, and missing fee lines. Each note is gated on the dimension, filter or metric it
 * concerns.
 */
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>Tham số query_shipments.</summary>
public sealed class QueryShipmentsInput
{
    /// <summary>
    /// Dates stay as raw strings; parsing is left to AnalyticsQueryEngine.Build.
    /// </summary>
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    /// <summary>
    /// A null value leaves the choice to the engine; the description names lay as the default.
    /// </summary>
    public string? DateField { get; set; }
    public global::System.Collections.Generic.List<string>? GroupBy { get; set; }
    public global::System.Collections.Generic.Dictionary<string, object?>? Filters { get; set; }
    public global::System.Collections.Generic.List<string>? Metrics { get; set; }
    /// <summary>
    /// Custom bin edges for bac_can. Null keeps the default edges stated in the description.
    /// </summary>
    public global::System.Collections.Generic.List<decimal>? WeightBins { get; set; }
    /// <summary>
    /// When set to van_don_cung_khach_cung_ngay, the description says the output is a distribution
    /// that replaces the metrics.
    /// </summary>
    public string? HistogramOf { get; set; }
    /// <summary>
    /// Paging defaults to page 1 with 1000 rows when the caller omits these fields.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}

/// <summary>Tổng hợp vận đơn: số đơn, kiện, kg, cước, giảm giá, COD… theo tối đa 6 chiều.</summary>
public sealed class QueryShipmentsTool : AnalyticsMcpTool<QueryShipmentsInput>
{
    public const string ToolName = "query_shipments";

    public QueryShipmentsTool()
        : base(
            "query_shipments",
            "Tổng hợp vận đơn",
            "Tổng hợp vận đơn từ bản chụp đêm (T−1): nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn chỉ tiêu (metrics) — mã lấy từ describe_catalog topic shipments. Kỳ from_date..to_date (YYYY-MM-DD, tối đa 400 ngày) lọc theo date_field: tao | lay (mặc định) | giao. Bỏ trống metrics = so_van_don, so_kien, tong_kg_tinh_cuoc, tong_cuoc_thuc_chua_vat. bac_can dùng mốc mặc định hoặc weight_bins. histogram_of = van_don_cung_khach_cung_ngay trả phân bố số vận đơn một khách gửi trong một ngày (nhom_so_van_don, so_lan, so_van_don) thay cho chỉ tiêu. Kết quả: rows[] (khoá = mã chiều/chỉ tiêu), totals, period, freshness, page, page_size, total_rows, contract; order_by \"mã asc|desc\". Mọi tiền CHƯA VAT. Bảng gồm cả đơn huỷ: lọc trang_thai để loại. khach_ma, nhan_vien_kd_ma là mã băm và có thể đang tắt (FORBIDDEN). Đọc warnings[] trước khi trích số. Chỉ đọc, không dữ liệu cá nhân. Cần role Analytics.Read, scope analytics:read.\n"
            + "EN: Aggregated shipment statistics (counts, parcels, actual/chargeable kg, freight excl. VAT, list-vs-actual discount, COD) grouped by up to 6 catalog dimensions over a date range of at most 400 days; optional histogram of shipments per customer-day. No personal data; people appear only as stable hashed codes.\n"
            + "Ví dụ: {\"from_date\":\"2026-08-01\",\"to_date\":\"2026-08-31\",\"date_field\":\"tao\",\"group_by\":[\"chi_nhanh_gui\"]}"
            + " · {\"from_date\":\"2025-09-01\",\"to_date\":\"2026-08-31\",\"group_by\":[\"thang\",\"bac_can\"],\"metrics\":[\"so_van_don\",\"tong_kg_tinh_cuoc\"]}"
            + " · {\"from_date\":\"2026-08-01\",\"to_date\":\"2026-08-31\",\"histogram_of\":\"van_don_cung_khach_cung_ngay\"}")
    {
    }

    protected override async global::System.Threading.Tasks.Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryShipmentsInput input,
        global::System.IServiceProvider services,
        global::System.Threading.CancellationToken cancellationToken)
    {
        var exposePersonCodes = await AnalyticsFactQuery.ExposePersonCodesAsync(services).ConfigureAwait(false);
        // This is the only tool in this group that forwards both WeightBins and HistogramOf to the
        // engine.
        var build = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "shipments",
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            DateField = input.DateField,
            GroupBy = input.GroupBy,
            Filters = input.Filters,
            Metrics = input.Metrics,
            WeightBins = input.WeightBins,
            HistogramOf = input.HistogramOf,
            Page = input.Page,
            PageSize = input.PageSize,
            OrderBy = input.OrderBy,
            ExposePersonCodes = exposePersonCodes,
        });
        // Returns before freshness or execution when the request cannot be planned.
        if (!build.Success)
        {
            return AnalyticsFactQuery.BuildFailure(build);
        }

        var plan = build.Plan!;
        // Stale or missing fact data ends the call here, so no query runs against it.
        var (freshness, freshnessFailure) =
            await AnalyticsFactQuery.FreshnessAsync(services, "shipments", "Fact vận đơn", cancellationToken)
                .ConfigureAwait(false);
        if (freshnessFailure is not null)
        {
            return freshnessFailure;
        }

        var executor = services.GetRequiredService<IAnalyticsQueryExecutor>();
        var result = await executor.ExecuteAsync(plan, cancellationToken).ConfigureAwait(false);

        // Keeps the order: plan warnings first, then common warnings, then the shipment-specific
        // ones.
        var warnings = new global::System.Collections.Generic.List<string>(plan.Warnings);
        AddWarnings(warnings, plan, result, freshness);
        var outcome = McpToolOutcome.Ok(AnalyticsFactQuery.ToData(plan, result, freshness), warnings);
        outcome.RowCount = result.Rows.Count;
        return outcome;
    }

    private static void AddWarnings(
        global::System.Collections.Generic.List<string> warnings,
        AnalyticsQueryPlan plan,
        AnalyticsQueryResult result,
        AnalyticsTopicFreshness freshness)
    {
        // A missing code yields 0, which keeps the matching warning out.
        long Diag(string code) => result.Diagnostics.TryGetValue(code, out var v) ? v : 0;
        // A dimension counts as used whether it is grouped or only filtered.
        var used = new global::System.Collections.Generic.HashSet<string>(
            plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes),
            global::System.StringComparer.Ordinal);
        // Denominator for the x/y counts. For example, 30 unmapped senders among 1200 rows prints
        // 30/1200.
        var scanned = Diag("rows");

        AnalyticsFactQuery.AddCommonWarnings(
            warnings, plan, result, freshness, scanned,
            "Không có vận đơn nào khớp kỳ, date_field và bộ lọc.");

        // Cancelled shipments stay in every total unless trang_thai is grouped or filtered. Either
        // use suppresses the note, since the caller then sees them or removes them.
        if (Diag("cancelled") > 0 && !used.Contains("trang_thai"))
        {
            warnings.Add($"Kết quả gồm {Diag("cancelled")} đơn huỷ (trang_thai = cancelled) — cả số đơn lẫn tiền, kg của chúng đều nằm trong tổng; lọc trang_thai nếu chỉ muốn đơn chạy thật.");
        }

        // Shipments with old three-level addresses get a null ward. This matters only when
        // xa_phuong_gui is in use.
        if (used.Contains("xa_phuong_gui") && Diag("sender_level3") > 0)
        {
            warnings.Add($"{Diag("sender_level3")}/{scanned} đơn có địa chỉ gửi ở bộ 3 cấp cũ, chưa ánh xạ xã/phường mới (AN-5) → xa_phuong_gui = null; nhóm theo tinh_gui thì đủ.");
        }

        // Same rule as the sender side, driven by the receiver diagnostic and xa_phuong_nhan.
        if (used.Contains("xa_phuong_nhan") && Diag("receiver_level3") > 0)
        {
            warnings.Add($"{Diag("receiver_level3")}/{scanned} đơn có địa chỉ nhận ở bộ 3 cấp cũ, chưa ánh xạ xã/phường mới (AN-5) → xa_phuong_nhan = null; nhóm theo tinh_nhan thì đủ.");
        }

        // Sending offices outside any branch give chi_nhanh_gui = null. The text points to
        // buu_cuc_gui as the way to see them.
        if (used.Contains("chi_nhanh_gui") && Diag("source_no_branch") > 0)
        {
            warnings.Add(
                $"{Diag("source_no_branch")}/{scanned} đơn có bưu cục gửi KHÔNG thuộc chi nhánh nào (đơn vị gốc, văn phòng) → chi_nhanh_gui = null; nhóm theo buu_cuc_gui để thấy đơn vị đó.");
        }

        // Mirror of the sending-side check, using dest_no_branch and chi_nhanh_nhan.
        if (used.Contains("chi_nhanh_nhan") && Diag("dest_no_branch") > 0)
        {
            warnings.Add(
                $"{Diag("dest_no_branch")}/{scanned} đơn có bưu cục nhận KHÔNG thuộc chi nhánh nào (đơn vị gốc, văn phòng) → chi_nhanh_nhan = null; nhóm theo buu_cuc_nhan để thấy đơn vị đó.");
        }

        // The sending and receiving sides are checked separately. An inferred-office note for the
        // sender appears only when a sending dimension is used, and likewise for the receiver
        // below.
        if ((used.Contains("chi_nhanh_gui") || used.Contains("buu_cuc_gui"))
            && Diag("source_actor") > 0)
        {
            warnings.Add(
                $"{Diag("source_actor")}/{scanned} đơn chưa ghi bưu cục lấy trên đơn — bưu cục gửi suy từ bưu cục HIỆN TẠI của người bấm lấy.");
        }

        if ((used.Contains("chi_nhanh_gui") || used.Contains("buu_cuc_gui"))
            && Diag("source_none") > 0)
        {
            warnings.Add($"{Diag("source_none")}/{scanned} đơn không xác định được bưu cục gửi → nhóm null.");
        }

        if ((used.Contains("chi_nhanh_nhan") || used.Contains("buu_cuc_nhan"))
            && Diag("dest_actor") > 0)
        {
            warnings.Add(
                $"{Diag("dest_actor")}/{scanned} đơn chưa ghi bưu cục giao trên đơn — bưu cục nhận suy từ bưu cục HIỆN TẠI của người bấm giao.");
        }

        // Receivers with no office at all land in a null group.
        if ((used.Contains("chi_nhanh_nhan") || used.Contains("buu_cuc_nhan"))
            && Diag("dest_none") > 0)
        {
            warnings.Add($"{Diag("dest_none")}/{scanned} đơn không xác định được bưu cục nhận → nhóm null.");
        }

        // Keyed on the requested metric rather than a dimension, because missing fee lines only
        // matter when this surcharge sum is computed.
        if (plan.Metrics.Any(m => m.Code == "tong_phu_phi_khu_vuc_xa") && Diag("no_fee_lines") > 0)
        {
            warnings.Add(
                $"{Diag("no_fee_lines")}/{scanned} đơn không có dòng phí chi tiết → tong_phu_phi_khu_vuc_xa = null ở nhóm chứa các đơn đó (phụ phí gộp trong phí lấy/giao).");
        }
    }
}
