/*
 * Answers the query_vehicles analytics tool by sending each request to one of two paths: refills
 * in a date range, or the current registered fleet. The fuel path builds a plan with the shared
 * query engine on topic "vehicles" and checks freshness of the "fuel" fact before it runs the
 * plan. It then adds fuel-specific notes based on the diagnostic counters the executor returns.
 * The fleet path checks group_by and metrics itself and gathers every parameter error before
 * failing. It reads the catalog load status and the active vehicles, then summarizes them in
 * memory with no paging.
 */
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Microsoft.Extensions.DependencyInjection;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// Tổng hợp đội xe và nhiên liệu — hai bảng (table):
/// nhien_lieu (mặc định) = lần đổ dầu theo kỳ from_date..to_date theo "ngày đổ" — tiền là
///                  số trên phiếu ĐÃ gồm thuế, km/lít-100km từ ODO;
/// doi_xe ("đội xe hiện có", THAY cho tool chuyến xe vì hệ thống KHÔNG có dữ
///                  liệu chuyến xe) = đội xe chưa xoá trong danh mục, KHÔNG theo kỳ.
/// </summary>
public sealed class QueryVehiclesTool
    : AnalyticsMcpTool<QueryVehiclesInput>
{
    /// <summary>
    /// Passed to the base constructor as the tool name.
    /// </summary>
    public const string ToolName = "query_vehicles";

    /// <summary>
    /// Upper bound in kg for a believable declared payload. Both the fuel and fleet paths only warn
    /// above it and never drop the vehicle.
    /// </summary>
    private const decimal PlausiblePayloadMaxKg = 10000m;
    /// <summary>
    /// PayloadBasis value that marks a payload entered in the ton column but read as kg; vehicles
    /// with this basis are counted in the unit-mixup warning.
    /// </summary>
    private const int PayloadBasisTonAsKg = 2;

    /// <summary>
    /// Name, short title and long bilingual description go to the base class. The description lists
    /// table, dimension and metric codes, so it must stay in step with the catalog when codes
    /// change.
    /// </summary>
    public QueryVehiclesTool()
        : base(ToolName,
            "Tổng hợp đội xe và nhiên liệu",
            "Đội xe và nhiên liệu từ bản chụp đêm (T−1) — thay cho tool chuyến xe vì hệ thống KHÔNG có dữ "
            + "liệu chuyến xe. Hai bảng (table): nhien_lieu (mặc định) = lần đổ dầu theo kỳ from_date..to_date "
            + "(YYYY-MM-DD, tối đa 400 ngày, theo ngày đổ), nhóm theo tối đa 6 chiều (group_by), lọc (filters), chọn "
            + "chỉ tiêu (metrics) — lít, tiền, km giữa hai lần đổ theo đồng hồ ODO, lít/100 km, theo xe (xe_ma) và "
            + "tháng (thang); bỏ trống metrics = so_lan_do_dau, nhien_lieu_lit, chi_phi_nhien_lieu_gom_thue, km_theo_odo, "
            + "lit_moi_100km. doi_xe = đội xe HIỆN CÓ, không kỳ: so_xe, tong_tai_trong_kg, tai_trong_bq_kg, "
            + "so_xe_chua_khai_tai_trong, nhóm theo chi_nhanh, buu_cuc, xe_ma, mau_xe, tai_trong_dang_ky "
            + "(không nhận filters). Tiền nhiên liệu là số trên phiếu ĐÃ GỒM THUẾ (không bóc được VAT) — "
            + "ngoại lệ của luật mọi tiền chưa VAT. so_xe_co_do_dau (xe có phiếu trong kỳ) khác so_xe "
            + "(đội xe đăng ký). Xe chỉ có mã băm XE-, không biển số; không có chiều lái xe. Kết quả như "
            + "query_shipments: rows[], totals, period, freshness, page, page_size, total_rows, contract. Chỉ đọc, "
            + "không dữ liệu cá nhân. Cần role Analytics.Read, scope analytics:read.\n"
            + "EN: Fleet and fuel — table nhien_lieu: fuel refills by refill date (litres, amount incl. taxes, "
            + "odometer km between refills, litres per 100 km) grouped by vehicle / month / branch; table "
            + "doi_xe: current registered fleet (vehicle count, payload). No trip data exists. Vehicles "
            + "appear only as hashed codes.\n"
            + "Ví dụ: {\"from_date\":\"2026-06-01\",\"to_date\":\"2026-08-20\",\"group_by\":[\"thang\",\"xe_ma\"]} · "
            + "{\"from_date\":\"2026-07-01\",\"to_date\":\"2026-07-31\",\"group_by\":[\"chi_nhanh\"],\"metrics\":["
            + "\"so_xe_co_do_dau\",\"lit_bq_moi_xe\",\"km_bq_moi_xe\",\"lit_moi_100km\",\"chi_phi_moi_km_gom_thue\"]} · "
            + "{\"table\":\"doi_xe\",\"group_by\":[\"chi_nhanh\",\"tai_trong_dang_ky\"]}")
    {
    }

    /// <summary>
    /// A blank table falls back to nhien_lieu. Other values are trimmed and matched ordinally, so
    /// case must match exactly; the error message echoes the raw, untrimmed input.
    /// </summary>
    protected override async Task<McpToolOutcome> ExecuteAnalyticsAsync(
        QueryVehiclesInput input, IServiceProvider services, CancellationToken cancellationToken)
    {
        var table = string.IsNullOrWhiteSpace(input.Table) ? "nhien_lieu" : input.Table.Trim();
        if (!AnalyticsCatalog.VehicleTables.All.Contains(table, StringComparer.Ordinal))
        {
            return Invalid("table",
                $"table \"{input.Table}\" không có — nhận: {string.Join(", ", AnalyticsCatalog.VehicleTables.All)}.");
        }

        // Only "doi_xe" goes to the fleet path; every other table that passed the check above is
        // treated as the fuel table.
        return table == "doi_xe"
            ? await FleetAsync(input, services, cancellationToken)
            : await FuelAsync(input, services, cancellationToken);
    }

    // ── bảng đổ dầu ─────────────────────────────────────────────────────────

    private static async Task<McpToolOutcome> FuelAsync(
        QueryVehiclesInput input, IServiceProvider services, CancellationToken cancellationToken)
    {
        // All parameter checking for the fuel table is left to the shared engine, including dates,
        // group_by, filters, metrics, paging and order. Person codes are never exposed.
        var built = AnalyticsQueryEngine.Build(new AnalyticsQueryRequest
        {
            TopicCode = "vehicles",
            FromDate = input.FromDate,
            ToDate = input.ToDate,
            GroupBy = input.GroupBy,
            Filters = input.Filters,
            Metrics = input.Metrics,
            Page = input.Page,
            PageSize = input.PageSize,
            OrderBy = input.OrderBy,
            ExposePersonCodes = false,
        });
        // A failed build returns before any freshness read or query execution.
        if (!built.Success)
        {
            return AnalyticsFactQuery.BuildFailure(built);
        }

        var plan = built.Plan!;
        // A non-null early outcome (from the freshness check on the "fuel" fact) is returned as-is
        // and the plan is never executed.
        var (freshness, early) = await AnalyticsFactQuery.FreshnessAsync(services, "fuel", "Fact đổ dầu", cancellationToken);
        if (early is not null)
        {
            return early;
        }

        var result = await services.GetRequiredService<IAnalyticsQueryExecutor>().ExecuteAsync(plan, cancellationToken);

        // Copying into a new list means the fuel notes appended below never change plan.Warnings
        // itself.
        var warnings = new List<string>(plan.Warnings);
        AddFuelWarnings(warnings, plan, result, freshness);

        // RowCount is the number of result rows returned, while the "rows" diagnostic used in the
        // warnings is a separate counter from the executor.
        var outcome = McpToolOutcome.Ok(AnalyticsFactQuery.ToData(plan, result, freshness, "nhien_lieu"), warnings);
        outcome.RowCount = result.Rows.Count;
        return outcome;
    }

    // Ghi chú riêng của bảng đổ dầu, dựa trên các số chẩn đoán của truy vấn.
    private static void AddFuelWarnings(List<string> warnings, AnalyticsQueryPlan plan,
        AnalyticsQueryResult result, AnalyticsTopicFreshness freshness)
    {
        // Dimension notes fire only when the caller grouped or filtered on that dimension, so both
        // sources are merged into one set.
        var warnOn = new HashSet<string>(
            plan.GroupBy.Select(d => d.Code).Concat(plan.FilterCodes), StringComparer.Ordinal);
        var metrics = new HashSet<string>(plan.Metrics.Select(m => m.Code), StringComparer.Ordinal);
        // Used as the denominator in the "x/rows" notes below; a missing counter reads as 0.
        var rows = Diag(result, "rows");

        // Shared notes come first, with the text to use when nothing matched; the fuel-specific
        // notes are appended after them.
        AnalyticsFactQuery.AddCommonWarnings(warnings, plan, result, freshness, rows,
            "Không có phiếu đổ dầu nào khớp kỳ và bộ lọc.");

        // Tiền nhiên liệu đã gồm thuế — chỉ ghi chú khi chỉ tiêu có tiền.
        if (metrics.Overlaps(new[] { "chi_phi_nhien_lieu_gom_thue", "don_gia_bq_gom_thue", "chi_phi_moi_km_gom_thue" }))
        {
            warnings.Add("Tiền nhiên liệu là số trên phiếu, ĐÃ GỒM THUẾ (VAT, thuế bảo vệ môi trường) — "
                + "phiếu không lưu thuế suất nên không bóc được về chưa VAT; đừng cộng thẳng với tiền chưa VAT "
                + "của query_shipments (AN-22).");
        }

        // Phiếu sớm nhất khớp kỳ nằm sau đầu kỳ: trước đó không có phiếu.
        if (rows > 0 && Diag(result, "min_day") > 0)
        {
            var from = AnalyticsCatalog.FuelMinDayEpoch.AddDays((int)Diag(result, "min_day"));
            if (plan.From < from)
            {
                warnings.Add($"Phiếu đổ dầu sớm nhất khớp kỳ và bộ lọc là ngày {from:yyyy-MM-dd} — trước đó không "
                    + "có phiếu (hệ thống ghi phiếu đổ dầu từ "
                    + "khi màn đổ dầu đi vào dùng), KHÔNG có nghĩa là xe không chạy; so sánh theo tháng nên "
                    + "bắt đầu từ tháng đó.");
            }
        }

        // The executor has already removed these suspected double submissions; this only reports
        // how many.
        if (Diag(result, "duplicates") > 0)
        {
            warnings.Add($"Đã bỏ {Diag(result, "duplicates")} phiếu nghi gửi trùng (cùng xe, cùng ODO, cùng số tiền — bấm gửi hai lần) — mỗi lần "
                + "đổ chỉ tính một phiếu.");
        }

        if (Diag(result, "pending") > 0)
        {
            warnings.Add($"{Diag(result, "pending")}/{rows} phiếu còn CHỜ DUYỆT — đã tính (việc đổ đã xảy ra) nhưng số lít/tiền còn có thể được sửa; "
                + "lọc trang_thai_phieu = da_duyet nếu cần số đã chốt.");
        }

        // Three separate counters are added together. For example, 3 first refills, 1 non-positive
        // distance and 0 over-long distances give "4/rows". The note is shown only when a km-based
        // metric was requested.
        var odoIssues = Diag(result, "odo_first") + Diag(result, "odo_nonpos") + Diag(result, "odo_long");
        if (odoIssues > 0 && metrics.Overlaps(new[] { "km_theo_odo", "lit_moi_100km", "chi_phi_moi_km_gom_thue", "km_bq_moi_xe" }))
        {
            warnings.Add($"{odoIssues}/{rows} phiếu không dùng được km theo ODO (lần đổ đầu của xe {Diag(result, "odo_first")}, km ≤ 0 {Diag(result, "odo_nonpos")}, km > 2000 {Diag(result, "odo_long")}) — "
                + "km của chúng không cộng, lít và tiền của chúng không vào các chỉ tiêu theo km.");
        }

        // Shown only when chi_nhanh is grouped or filtered, pointing to buu_cuc for vehicles whose
        // unit has no branch.
        if (warnOn.Contains("chi_nhanh") && Diag(result, "no_branch") > 0)
        {
            warnings.Add($"{Diag(result, "no_branch")}/{rows} phiếu thuộc xe gắn đơn vị KHÔNG thuộc chi nhánh nào (văn phòng / đơn vị gốc) → "
                + "chi_nhanh = null; nhóm theo buu_cuc để thấy đơn vị đó.");
        }

        // Vehicles whose unit is missing from the catalog fall into a null group for either unit
        // dimension.
        if (warnOn.Overlaps(new[] { "chi_nhanh", "buu_cuc" }) && Diag(result, "agency_none") > 0)
        {
            warnings.Add($"{Diag(result, "agency_none")}/{rows} phiếu thuộc xe không còn trong danh mục đơn vị → nhóm null.");
        }

        // Always added once either unit dimension is in use, even with no counters set, because a
        // refill takes the vehicle's current unit.
        if (warnOn.Overlaps(new[] { "chi_nhanh", "buu_cuc" }))
        {
            warnings.Add("Đơn vị của phiếu là đơn vị quản lý xe HIỆN TẠI (phiếu không ghi đơn vị riêng) — xe đã "
                + "chuyển đơn vị thì phiếu cũ theo đơn vị mới.");
        }

        // Three payload notes, each gated on its own counter, and only when tai_trong_dang_ky is
        // grouped or filtered.
        if (warnOn.Contains("tai_trong_dang_ky"))
        {
            if (Diag(result, "no_payload") > 0)
            {
                warnings.Add($"{Diag(result, "no_payload")}/{rows} phiếu thuộc xe chưa khai tải trọng → tai_trong_dang_ky = null.");
            }
            if (Diag(result, "payload_as_kg") > 0)
            {
                warnings.Add($"{Diag(result, "payload_as_kg")}/{rows} phiếu thuộc xe khai tải trọng ≥ 100 ở cột tấn — hiểu là đã nhập theo kg (nhập nhầm đơn vị).");
            }
            if (Diag(result, "heavy_payload") > 0)
            {
                warnings.Add($"{Diag(result, "heavy_payload")}/{rows} phiếu thuộc xe khai tải trọng trên {PlausiblePayloadMaxKg:N0} kg — bất thường với đội xe tải "
                    + "nhẹ, có thể gõ nhầm (ví dụ 19 thay cho 1,9 tấn); kiểm lại danh mục xe trước khi dùng.");
            }
        }

        // Free-text model values mean the same model may split across several groups.
        if (warnOn.Contains("mau_xe") && Diag(result, "no_model") > 0)
        {
            warnings.Add($"{Diag(result, "no_model")}/{rows} phiếu thuộc xe chưa khai mẫu xe → mau_xe = null; mẫu xe là chữ tự do, cùng mẫu có thể viết khác nhau.");
        }
    }

    /// <summary>
    /// Missing diagnostic codes read as 0, so any note whose counter the executor does not report
    /// stays silent.
    /// </summary>
    private static long Diag(AnalyticsQueryResult result, string code)
        => result.Diagnostics.TryGetValue(code, out var value) ? value : 0;

    // ── bảng đội xe: không theo kỳ, đọc bản đăng ký hiện có ─────────────────

    private static async Task<McpToolOutcome> FleetAsync(
        QueryVehiclesInput input, IServiceProvider services, CancellationToken cancellationToken)
    {
        // The null-forgiving operator assumes the catalog always has the "vehicles" topic. If it
        // doesn't, the first member access below throws.
        var topic = AnalyticsCatalog.FindTopic("vehicles")!;
        var warnings = new List<string>();

        var issues = new List<McpIssue>();

        var filters = input.Filters;
        // Filters are recorded as an issue instead of returned at once, so all parameter errors
        // come back together.
        if (filters is { Count: > 0 })
        {
            issues.Add(Issue("filters",
                "table=doi_xe không nhận filters (đội xe chỉ vài chục xe) — nhóm theo chiều cần xem bằng group_by.",
                "INVALID_PARAM"));
        }

        var groupBy = new List<string>();
        var seen = new HashSet<string>();
        // A null group_by means no grouping. Each entry is trimmed and a null entry becomes empty,
        // which fails the membership check. Codes that exist only for nhien_lieu get a more
        // specific message.
        var throughList = input.GroupBy ?? new List<string>();
        for (var i = 0; i < throughList.Count; i++)
        {
            var code = throughList[i]?.Trim() ?? string.Empty;
            if (!AnalyticsCatalog.VehicleTables.FleetDimensions.Contains(code, StringComparer.Ordinal))
            {
                issues.Add(Issue($"group_by[{i}]",
                    topic.Dimensions.Any(d => d.Code == code)
                        ? $"\"{code}\" chỉ có ở table=nhien_lieu — table=doi_xe nhóm theo: {string.Join(", ", AnalyticsCatalog.VehicleTables.FleetDimensions)}."
                        : $"Mã chiều \"{code}\" không có ở table=doi_xe — nhận: {string.Join(", ", AnalyticsCatalog.VehicleTables.FleetDimensions)}.",
                    "UNKNOWN_DIMENSION"));
                continue;
            }

            // A repeated dimension gets a warning and is skipped, so groupBy keeps first-seen
            // order without duplicates.
            if (!seen.Add(code))
            {
                warnings.Add($"group_by nhắc \"{code}\" hai lần — chỉ nhóm một lần.");
                continue;
            }

            groupBy.Add(code);
        }

        // Only metrics whose DirectTable is doi_xe are valid here. An empty or null request
        // selects all of them in catalog order.
        var metricSet = topic.Metrics.Where(m => m.DirectTable == "doi_xe").Select(m => m.Code).ToList();
        var metricSeen = new List<string>();
        var requested = input.Metrics is { Count: > 0 } ? input.Metrics : metricSet;
        for (var i = 0; i < requested.Count; i++)
        {
            var code = requested[i]?.Trim() ?? string.Empty;
            if (!metricSet.Contains(code, StringComparer.Ordinal))
            {
                issues.Add(Issue($"metrics[{i}]",
                    topic.Metrics.Any(m => m.Code == code)
                        ? $"\"{code}\" là chỉ tiêu của table=nhien_lieu (theo kỳ) — table=doi_xe nhận: {string.Join(", ", metricSet)}."
                        : $"Mã chỉ tiêu \"{code}\" không có ở table=doi_xe — nhận: {string.Join(", ", metricSet)}.",
                    "UNKNOWN_METRIC"));
                continue;
            }

            // Repeated metrics are dropped silently, unlike repeated group_by entries, which warn.
            if (!metricSeen.Contains(code))
            {
                metricSeen.Add(code);
            }
        }
        // Fails with the first issue's code. With several issues the message gives the count plus
        // the first message, so two errors read "2 … errors[]".
        if (issues.Count > 0)
        {
            return McpToolOutcome.Fail(issues[0].Code,
                issues.Count == 1 ? issues[0].Message : $"{issues.Count} lỗi tham số — xem errors[]. Lỗi đầu: {issues[0].Message}",
                issues);
        }

        // Any date, any order_by, or paging values other than 1 and 1000 are ignored for the fleet
        // and earn one combined warning.
        if (!string.IsNullOrWhiteSpace(input.FromDate) || !string.IsNullOrWhiteSpace(input.ToDate)
            || !string.IsNullOrWhiteSpace(input.OrderBy) || input.Page != 1
            || input.PageSize != 1000)
        {
            warnings.Add("table=doi_xe là đội xe HIỆN CÓ, không theo kỳ và không phân trang — from_date, to_date, "
                + "order_by, page, page_size bị bỏ qua.");
        }

        // Freshness of the fleet comes from the "danh_muc" catalog load, not from a fuel fact.
        var catalogs = await services.GetRequiredService<IAnalyticsCatalogReader>().ReadFreshnessAsync(cancellationToken);
        var freshness = catalogs.FirstOrDefault(f => f.Topic == "danh_muc");
        // A catalog that has never loaded successfully is a hard NO_DATA failure. A later failed
        // run only warns, because the last successful load is still served.
        if (freshness?.LastLoadedAt is null)
        {
            return McpToolOutcome.Fail("NO_DATA",
                "Danh mục (gồm đội xe) chưa nạp thành công lần nào — job analytics-nap-dim-dem chạy 1:20 sáng "
                + "(hoặc bấm Chạy ngay ở trang Tác vụ nền).");
        }
        if (freshness.LastStatus != "success")
        {
            warnings.Add($"Lượt nạp danh mục gần nhất ({freshness.LastStartedAt:yyyy-MM-dd HH:mm}) {freshness.LastStatus} — "
                + $"đội xe là bản của lần thành công {freshness.LastLoadedAt:yyyy-MM-dd HH:mm}.");
        }

        // Vehicles are summarized in memory by the chosen dimensions and deduplicated metrics. The
        // warnings are based on the same vehicle list.
        var vehicles = await services.GetRequiredService<IAnalyticsFleetReader>().ReadActiveAsync(cancellationToken);
        var (rows, totals) = AnalyticsFleetSummary.Summarize(vehicles, groupBy, metricSeen);
        AddFleetWarnings(warnings, vehicles, groupBy);

        // No paging: TotalRows equals the number of rows returned, and freshness shows only the
        // catalog load time and status.
        var data = new FleetQueryData
        {
            Rows = new Newtonsoft.Json.Linq.JArray(rows.Select(AnalyticsFactQuery.ToJson)),
            Totals = AnalyticsFactQuery.ToJson(totals),
            TotalRows = rows.Count,
            GroupBy = groupBy,
            Metrics = metricSeen,
            Freshness = new QueryFreshnessView
            {
                LastLoadedAt = freshness.LastLoadedAt,
                LastStatus = freshness.LastStatus,
            },
        };

        var outcome = McpToolOutcome.Ok(data, warnings);
        outcome.RowCount = rows.Count;
        return outcome;
    }

    // Ghi chú của bảng đội xe.
    private static void AddFleetWarnings(List<string> warnings,
        IReadOnlyList<AnalyticsFleetVehicle> vehicles, IReadOnlyList<string> groupBy)
    {
        // An empty fleet returns after a single note, so the closing note about undeleted vehicles
        // is skipped.
        var total = vehicles.Count;
        if (total == 0)
        {
            warnings.Add("Danh mục đội xe rỗng.");
            return;
        }

        // Null MaxPayloadKg counts as undeclared. The text says these are left out of the payload
        // total and average.
        var noPayload = vehicles.Count(v => v.MaxPayloadKg is null);
        var payloadAsKg = vehicles.Count(v => v.PayloadBasis == PayloadBasisTonAsKg);
        if (noPayload > 0)
        {
            warnings.Add($"{noPayload}/{total} xe chưa khai tải trọng — không cộng vào tong_tai_trong_kg / tai_trong_bq_kg (xem so_xe_chua_khai_tai_trong).");
        }
        if (payloadAsKg > 0)
        {
            warnings.Add($"{payloadAsKg}/{total} xe khai tải trọng ≥ 100 ở cột tấn — hiểu là đã nhập theo kg "
                + "(nhập nhầm đơn vị); cần sửa ở danh mục xe.");
        }

        // A null MaxPayloadKg compares as false, so undeclared vehicles are never counted as
        // heavy.
        var heavyPayload = vehicles.Count(v => v.MaxPayloadKg > PlausiblePayloadMaxKg);
        if (heavyPayload > 0)
        {
            warnings.Add($"{heavyPayload}/{total} xe khai tải trọng trên {PlausiblePayloadMaxKg:N0} kg — bất thường với đội xe tải "
                + "nhẹ, có thể gõ nhầm (ví dụ 19 thay cho 1,9 tấn); đã cộng vào tong_tai_trong_kg, kiểm lại danh "
                + "mục xe trước khi dùng.");
        }

        // Same branch and model notes as the fuel path, but counting vehicles instead of refills.
        if (groupBy.Contains("chi_nhanh") && vehicles.Any(v => v.BranchId is null))
        {
            warnings.Add($"{vehicles.Count(v => v.BranchId is null)}/{total} xe gắn đơn vị KHÔNG thuộc chi nhánh nào (văn phòng / đơn vị gốc) → chi_nhanh = null; "
                + "nhóm theo buu_cuc để thấy đơn vị đó.");
        }

        if (groupBy.Contains("mau_xe") && vehicles.Any(v => v.Model is null))
        {
            warnings.Add($"{vehicles.Count(v => v.Model is null)}/{total} xe chưa khai mẫu xe → mau_xe = null; mẫu xe là chữ tự do, cùng mẫu có thể viết khác nhau.");
        }

        // Added for every non-empty fleet, whatever the grouping.
        warnings.Add("Đội xe là xe CHƯA XOÁ trong danh mục, kể cả xe đang đứng — số xe đang chạy trong một kỳ xem so_xe_co_do_dau ở table=nhien_lieu.");
    }

    /// <summary>
    /// The code defaults to INVALID_PARAM; unknown-dimension and unknown-metric issues pass their
    /// own codes.
    /// </summary>
    private static McpIssue Issue(string field, string message, string code = "INVALID_PARAM")
        => new() { Code = code, Field = field, Message = message };

    /// <summary>
    /// Builds a failure that carries exactly one issue whose message matches the outcome message.
    /// </summary>
    private static McpToolOutcome Invalid(string field, string message)
        => McpToolOutcome.Fail("INVALID_PARAM", message, new[] { Issue(field, message) });
}
