/*
 * Answers the query_stops tool by planning a query on the stops topic, checking freshness of the
 * stops fact, executing the plan and returning rows with warnings. Stops are estimates, so
 * AddWarnings always opens with a note that the figures are unverified. It then reports mixed gap
 * thresholds, burst scans, how office-address stops were handled for per driver-day metrics, and
 * null ward, branch or office groups. Build failure and freshness failure each end the call early,
 * in that order.
 */
using Soldevel.BackEnd.Infrastructures.Services.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>Tham số query_stops (điểm dừng ước lượng theo lái xe).</summary>
public sealed class QueryStopsInput
{
    /// <summary>
    /// Dates are raw strings. The description says the period applies to the stop's own date, and
    /// this input has no DateField.
    /// </summary>
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    public global::System.Collections.Generic.List<string>? GroupBy { get; set; }
    public global::System.Collections.Generic.Dictionary<string, object?>? Filters { get; set; }
    public global::System.Collections.Generic.List<string>? Metrics { get; set; }
    /// <summary>
    /// Custom bin edges for bac_can_lon_nhat_tai_diem; null keeps the default edges.
    /// </summary>
    public global::System.Collections.Generic.List<decimal>? WeightBins { get; set; }
    /// <summary>
    /// Paging defaults to page 1 with 1000 rows.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}

/// <summary>Tổng hợp điểm dừng ƯỚC LƯỢNG (ĐD-1) theo lái xe: số điểm, số vận đơn/điểm,
/// số điểm mỗi lái xe – ngày. Số liệu ước lượng, chưa nghiệm thu với đếm tay.</summary>
public sealed class QueryStopsTool : AnalyticsMcpTool<QueryStopsInput>
{
    public const string ToolName = "query_stops";

    /// <summary>
    /// Records as a constant that the stop estimate has not passed acceptance. The same status is
    /// given to callers through the description and the first warning.
    /// </summary>
    public const bool AcceptanceVerified = false;

    public QueryStopsTool()
        : base(
            "query_stops",
            "Tổng hợp điểm dừng ước lượng theo lái xe",
            "Điểm dừng lấy/giao ƯỚC LƯỢNG theo lái xe từ bản chụp đêm (T−1) — hệ thống không ghi điểm dừng, toạ độ lúc bấm hay xe của đơn, nên các lượt bấm liên tiếp của một người trong một ngày cùng loại lượt, cùng xã, cùng địa chỉ chuẩn hoá và cách nhau không quá ngưỡng phút (mặc định 30) được gộp thành một điểm (định nghĩa ĐD-1 ở describe_catalog topic stops). Nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn chỉ tiêu (metrics); kỳ from_date..to_date (YYYY-MM-DD, tối đa 400 ngày) theo ngày của điểm dừng. Bỏ trống metrics = so_diem_dung, so_van_don, van_don_bq_moi_diem, diem_bq_moi_lai_xe_ngay. Các chỉ tiêu diem_bq_moi_lai_xe_ngay, diem_p25_lai_xe_ngay … diem_p90_lai_xe_ngay, so_lai_xe_ngay gộp trước theo cặp lái xe – ngày TRONG từng nhóm rồi mới bình quân / phân vị, và bỏ điểm tại địa chỉ bưu cục. bac_can_lon_nhat_tai_diem dùng mốc mặc định hoặc weight_bins; so_van_don_tai_diem_bin có nhóm cố định 1, 2, 3-5, 5+. Kết quả như query_shipments: rows[], totals, period, freshness, page, page_size, total_rows, contract; order_by \"mã asc|desc\". lai_xe_ma là mã băm và có thể đang tắt (FORBIDDEN). Số CHƯA nghiệm thu với đếm tay — đọc warnings[] trước khi trích. Chỉ đọc, không dữ liệu cá nhân. Cần role Analytics.Read, scope analytics:read.\n"
            + "EN: ESTIMATED pickup/delivery stops per driver (consecutive scans by the same driver on the same day, same ward, same normalised address, within a minute threshold form one stop) — stop counts, shipments per stop, stops per driver-day (mean and percentiles computed per driver-day inside each group). No personal data; drivers appear only as hashed codes.\n"
            + "Ví dụ: {\"from_date\":\"2026-08-01\",\"to_date\":\"2026-08-20\",\"group_by\":[\"loai_luot\"]}"
            + " · {\"from_date\":\"2026-07-01\",\"to_date\":\"2026-07-31\",\"group_by\":[\"buu_cuc\",\"loai_luot\"],\"metrics\":[\"so_diem_dung\",\"diem_bq_moi_lai_xe_ngay\",\"diem_p50_lai_xe_ngay\",\"diem_p90_lai_xe_ngay\"]}"
            + " · {\"from_date\":\"2026-08-01\",\"to_date\":\"2026-08-20\",\"group_by\":[\"so_van_don_tai_diem_bin\"],\"metrics\":[\"so_diem_dung\",\"so_van_don\"]}")
    {
    }

    protected override async global::System.Threading.Tasks.Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryStopsInput input,
        global::System.IServiceProvider services,
        global::System.Threading.CancellationToken cancellationToken)
    {
        var exposePersonCodes = await AnalyticsFactQuery.ExposePersonCodesAsync(services).ConfigureAwait(false);
        // Unlike the shipments tool, neither DateField nor HistogramOf is passed, so dates always
        // refer to the stop date.
        var build = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "stops",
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
        if (!build.Success)
        {
            return AnalyticsFactQuery.BuildFailure(build);
        }

        var plan = build.Plan!;
        // Freshness is taken from the stops fact, not the shipments fact used by the other tools.
        var (freshness, freshnessFailure) =
            await AnalyticsFactQuery.FreshnessAsync(services, "stops", "Fact điểm dừng", cancellationToken)
                .ConfigureAwait(false);
        if (freshnessFailure is not null)
        {
            return freshnessFailure;
        }

        var executor = services.GetRequiredService<IAnalyticsQueryExecutor>();
        var result = await executor.ExecuteAsync(plan, cancellationToken).ConfigureAwait(false);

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
        // An unreported code reads as 0. This also makes gap_min and gap_max equal when both are
        // absent.
        long Diag(string code) => result.Diagnostics.TryGetValue(code, out var v) ? v : 0;
        var used = new global::System.Collections.Generic.HashSet<string>(
            plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes),
            global::System.StringComparer.Ordinal);
        // Number of stop rows scanned, used as the denominator in the x/y messages.
        var scanned = Diag("rows");

        // Always added, even for empty results. The threshold is appended only when rows exist:
        // with gap_max = 30 the text reads "(ngưỡng 30 phút)", while with no rows gap_max would
        // read 0.
        warnings.Add(
            "Điểm dừng là ƯỚC LƯỢNG ĐD-1"
            + (scanned > 0 ? $" (ngưỡng {Diag("gap_max")} phút)" : string.Empty)
            + ", CHƯA nghiệm thu với đếm tay từ app lái xe (nghiệm thu 3) — dùng như số định hướng, chưa phải số đo.");
        AnalyticsFactQuery.AddCommonWarnings(warnings, plan, result, freshness, scanned,
            "Không có điểm dừng nào khớp kỳ và bộ lọc.");

        // Differing minimum and maximum gaps mean stops in the period were built with different
        // thresholds. For example, gap_min 20 and gap_max 30 prints 20–30.
        if (scanned > 0 && Diag("gap_min") != Diag("gap_max"))
        {
            warnings.Add(
                $"Kỳ này có điểm dừng dựng với các ngưỡng khác nhau ({Diag("gap_min")}–{Diag("gap_max")} phút) — "
                + "AppConfig Analytics.StopGapMinutes đã đổi mà chưa nạp lại; nhờ quản trị chạy analytics-nap-lai-400-ngay.");
        }

        // Not tied to any dimension, because burst scans can inflate stop counts in every
        // grouping.
        if (Diag("burst") > 0)
        {
            warnings.Add(
                $"{Diag("burst")}/{scanned} điểm dừng có lượt đầu cách điểm trước dưới 60 giây ở xã/phường khác — dấu hiệu bấm "
                + "dồn (bấm hàng loạt sau khi đi) chứ không phải dừng thật; số điểm của các lái xe đó có thể bị thổi lên.");
        }

        // Only relevant when a requested metric is computed per driver-day pair, since those are
        // the metrics that exclude stops at office addresses.
        if (plan.Metrics.Any(m => m.PerPair))
        {
            // Reports how many office-address stops were excluded. This count has no denominator.
            if (Diag("agency_address") > 0)
            {
                warnings.Add($"{Diag("agency_address")} điểm tại địa chỉ bưu cục/chi nhánh đã bị loại khỏi các chỉ tiêu theo lái xe – ngày.");
            }
            else if (scanned > 0)
            {
                warnings.Add("Chưa nhận diện được điểm dừng nào tại bưu cục/chi nhánh (địa chỉ bưu cục trong danh mục chưa khớp địa chỉ trên đơn — AN-21), nên các chỉ tiêu theo lái xe – ngày CHƯA loại được lượt quét tại quầy (khách tự mang đến — AN-4).");
            }
        }

        // Old three-level addresses give xa_phuong = null; shown only when that dimension is in
        // use.
        if (used.Contains("xa_phuong") && Diag("level3") > 0)
        {
            warnings.Add($"{Diag("level3")}/{scanned} điểm dừng có địa chỉ ở bộ 3 cấp cũ, chưa ánh xạ xã/phường mới (AN-5) → xa_phuong = null; nhóm theo tinh thì đủ.");
        }

        if (used.Contains("chi_nhanh") && Diag("no_branch") > 0)
        {
            warnings.Add(
                $"{Diag("no_branch")}/{scanned} điểm dừng có bưu cục KHÔNG thuộc chi nhánh nào (lái xe gắn thẳng đơn vị gốc — AN-16) "
                + "→ chi_nhanh = null; nhóm theo buu_cuc để thấy đơn vị đó.");
        }

        // Branch and office share one office source, so either dimension triggers the
        // inferred-office and unknown-office notes.
        if ((used.Contains("chi_nhanh") || used.Contains("buu_cuc")) && Diag("agency_actor") > 0)
        {
            warnings.Add(
                $"{Diag("agency_actor")}/{scanned} điểm dừng thuộc vận đơn chưa ghi bưu cục trên đơn — bưu cục suy từ bưu cục HIỆN TẠI của người bấm.");
        }

        if ((used.Contains("chi_nhanh") || used.Contains("buu_cuc")) && Diag("agency_none") > 0)
        {
            warnings.Add($"{Diag("agency_none")}/{scanned} điểm dừng không xác định được bưu cục → nhóm null.");
        }
    }
}
