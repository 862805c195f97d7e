/*
 * Serves the public price tables and fee parameters as JSON rows for one requested table, with
 * warnings attached. The input is checked first: catalog-declared unavailable tables return
 * NO_DATA, then the table code and effective_date are validated. Next the catalog freshness record
 * is read, and the tool fails if the catalog has never loaded successfully. A per-table builder
 * then turns the price-table snapshot into rows. FeeParameters resolves dated fee settings at the
 * requested date. List-style tables always return the stored version, and undated settings fall
 * back to code defaults. Builders add their notes to one shared warnings list, which travels with
 * the result.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Services.Fees;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// Bảng giá CÔNG KHAI và tham số cước, lấy từ bản chụp đêm của danh mục. Toàn bộ giá ở đây là ĐÃ GỒM VAT.
/// Bảng giá không có ngày hiệu lực: mọi lần truy vấn trả BẢNG ĐANG LƯU, kèm cảnh báo NO_HISTORY khi
/// effective_date khác hôm nay hoặc include_history; tham số cước lấy dòng hiệu lực tại effective_date.
/// Không trả bảng giá riêng của từng khách.
/// </summary>
public sealed class GetPriceTablesTool : AnalyticsMcpTool<GetPriceTablesInput>
{
    /// <summary>
    /// Tool identifier under which this tool is exposed to MCP clients.
    /// </summary>
    public const string ToolName = "get_price_tables";
    /// <summary>
    /// Hard cap on returned rows; larger tables are cut to the first MaxRows rows, with a warning
    /// and the full count in TotalRows.
    /// </summary>
    public const int MaxRows = 5000;

    public GetPriceTablesTool()
        : base(
            ToolName,
            "Bảng giá công khai và phụ phí",
            "Bảng giá CÔNG KHAI đang lưu và tham số cước, từ bản chụp đêm của danh mục. "
            + "table: niem_yet (mặc định — bảng giá chung theo cân từng dải cự ly: dòng fix_price trọn gói "
            + "theo khoảng cân và dòng range_step_price cộng theo bước, kèm gia_nen, moc_nen_kg và data.cach_tinh "
            + "là luật ra cước) | dai_cu_ly (mốc km từng dải) | phu_phi (hệ số quy đổi thể tích, thuế suất VAT, "
            + "số xã khu vực xa, phụ phí lấy/giao) | khu_vuc_xa (xã/phường có phụ phí khu vực xa) | dich_vu_cong_them "
            + "(ngưỡng và tỷ lệ phí thu hộ, phí khai giá, phí hoàn) | bang_gia_loai_hang (loại hàng có bảng giá "
            + "riêng theo dải × tuy_chon, ví dụ xe máy). giam_tu_mang và bang_gia_dac_biet trả NO_DATA kèm "
            + "lý do. GIÁ ĐÃ GỒM VAT (gom_vat = true, kèm thue_suat_vat) — ngoại lệ của luật "
            + "mọi tiền chưa VAT. Bảng giá không lưu ngày hiệu lực: effective_date khác hôm nay hoặc "
            + "include_history trả bảng đang lưu kèm cảnh báo NO_HISTORY; tham số cước thì lấy đúng dòng hiệu lực "
            + "tại effective_date. Không trả bảng giá riêng của từng khách. Mỗi dòng rows[] có khoá là mã trong "
            + "describe_catalog topic prices. Chỉ đọc, không dữ liệu cá nhân. "
            + "Cần role Analytics.Read, scope analytics:read.\n"
            + "EN: Public list-price tables (VAT-inclusive) by distance band and weight, goods-category "
            + "price tables, remote-area surcharges and fee parameters (COD, volumetric divisor, VAT rate). "
            + "Customer-specific price lists are never returned.\n"
            + "Ví dụ: {} · {\"table\":\"dai_cu_ly\"} · {\"table\":\"dich_vu_cong_them\",\"effective_date\":\"2026-09-01\"}")
    {
    }

    /// <summary>
    /// Order matters: cheap input checks run first, then the freshness gate, and only then the
    /// price-table read. A rejected request never touches the readers.
    /// </summary>
    protected override async Task<McpToolOutcome> ExecuteAnalyticsAsync(
        GetPriceTablesInput input, IServiceProvider services, CancellationToken cancellationToken)
    {
        var topic = AnalyticsCatalog.FindTopic("prices");
        var column = string.IsNullOrWhiteSpace(input.Table) ? "niem_yet" : input.Table.Trim();
        // Catalog-declared unavailable tables are checked before validity. Codes such as
        // giam_tu_mang therefore get NO_DATA with their reason, not INVALID_PARAM.
        var unavailable = topic.Unavailable.FirstOrDefault(u => u.Kind == "bang" && u.Code == column);
        if (unavailable != null)
        {
            return McpToolOutcome.Fail(
                "NO_DATA",
                $"Bảng \"{column}\" không có dữ liệu: {unavailable.Reason}"
                + (unavailable.Debt != null ? $" ({unavailable.Debt})" : string.Empty));
        }
        // Matching is ordinal, so case matters: "Niem_Yet" is rejected. The error lists both the
        // accepted codes and the codes that return NO_DATA.
        if (!AnalyticsCatalog.PriceTables.All.Contains(column, StringComparer.Ordinal))
        {
            return Invalid("table",
                $"table \"{column}\" không có — nhận: {string.Join(", ", AnalyticsCatalog.PriceTables.All)} "
                + $"(và {string.Join(", ", topic.Unavailable.Where(u => u.Kind == "bang").Select(u => u.Code))} trả NO_DATA).");
        }
        // "Today" is the Vietnam calendar date. A requested date equal to it counts as current,
        // and no history warning is added.
        var today = AnalyticsShipmentFactBuilder.VietnamDate(DateTimeOffset.Now);
        var asOf = today;
        if (!string.IsNullOrWhiteSpace(input.EffectiveDate))
        {
            var text = input.EffectiveDate.Trim();
            // The regex enforces the exact YYYY-MM-DD shape. TryParseExact then rejects impossible
            // dates such as 2026-02-30. Either failure returns INVALID_PARAM.
            if (!DateValue.IsMatch(text)
                || !DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out asOf))
            {
                return Invalid("effective_date", $"effective_date \"{input.EffectiveDate}\" không phải ngày dạng YYYY-MM-DD.");
            }
        }
        var warnings = new List<string>();
        // These four tables are stored without effective dates. phu_phi and dich_vu_cong_them are
        // resolved by date through FeeParameters instead.
        var historyless = column is "niem_yet" or "dai_cu_ly" or "khu_vuc_xa" or "bang_gia_loai_hang";
        // include_history always adds the warning, whatever the table. Without it, the warning
        // appears only for an undated table queried at a date other than today.
        if (input.IncludeHistory)
        {
            warnings.Add(
                "NO_HISTORY"
                + ": bảng giá không lưu ngày hiệu lực (AN-8) — không có lịch sử, trả bảng ĐANG LƯU.");
        }
        else if (asOf != today && historyless)
        {
            warnings.Add(
                $"NO_HISTORY: bảng giá không lưu ngày hiệu lực (AN-8) — trả bảng ĐANG LƯU, không phải bảng "
                + $"ngày {asOf:yyyy-MM-dd}.");
        }
        var freshness = await services.GetRequiredService<IAnalyticsCatalogReader>()
            .ReadFreshnessAsync(cancellationToken);
        // The price tables come from the "danh_muc" load, so that topic's freshness row controls
        // availability.
        var source = freshness.FirstOrDefault(f => f.Topic == "danh_muc");
        // A null source or a null LastLoadedAt means no successful load yet. The tool fails with
        // NO_DATA instead of returning empty tables.
        if (source?.LastLoadedAt == null)
        {
            return McpToolOutcome.Fail(
                "NO_DATA",
                "Danh mục (gồm bảng giá) chưa nạp thành công lần nào — job analytics-nap-dim-dem chạy 1:20 sáng "
                + "(hoặc bấm Chạy ngay ở trang Tác vụ nền).");
        }
        // If the latest attempt did not succeed but an earlier one did, the older snapshot is
        // still served and the warning names both times.
        if (source.LastStatus != "success")
        {
            warnings.Add($"Lượt nạp danh mục gần nhất ({source.LastStartedAt:yyyy-MM-dd HH:mm}) "
                + $"{source.LastStatus} — bảng giá là bản của lần thành công {source.LastLoadedAt:yyyy-MM-dd HH:mm}.");
        }

        var tables = await services.GetRequiredService<IAnalyticsPriceTableReader>()
            .ReadAsync(cancellationToken);
        // Built for every table, because the VAT rate in the response is always resolved at asOf.
        // Only phu_phi and dich_vu_cong_them use it for rows.
        var parameters = new FeeParameters(tables.FeeConfigs, asOf, today);
        // If no dated VatRate row is in effect, the code default is used, so the response always
        // carries a rate.
        var vatRate = parameters.Value("VatRate").Value ?? FeeConfigProvider.DefaultValues["VatRate"];
        // The default arm can only be reached by a code listed in PriceTables.All that has no
        // builder here.
        List<JObject> listed = column switch
        {
            "niem_yet" => ListedRows(tables, warnings),
            "dai_cu_ly" => DistanceBandRows(tables, warnings),
            "phu_phi" => SurchargeRows(tables, parameters, warnings),
            "khu_vuc_xa" => RemoteAreaRows(tables, warnings),
            "dich_vu_cong_them" => AddOnRows(parameters),
            "bang_gia_loai_hang" => GoodsCategoryRows(tables, warnings),
            _ => throw new InvalidOperationException($"Bảng {column} chưa có bộ dựng."),
        };
        // Only the two parameter tables can contain code-default rows, so only they are scanned
        // for this source.
        if (column is "phu_phi" or "dich_vu_cong_them"
            && listed.Any(r => (string?)r["nguon"] == "mac_dinh_trong_code"))
        {
            warnings.Add("Dòng nguon = mac_dinh_trong_code: giá trị là hằng trong code mà hệ thống đang dùng "
                + "(chưa cấu hình FeeConfig, hoặc đường tính không đọc FeeConfig) — không có lịch sử theo ngày.");
        }
        // so_xa_khu_vuc_xa counts current remote wards, so a past date needs this extra warning.
        if (column == "phu_phi" && asOf != today)
        {
            warnings.Add($"so_xa_khu_vuc_xa là số HIỆN TẠI, không phải của ngày {asOf:yyyy-MM-dd} (danh mục xã không lưu lịch sử phụ phí).");
        }
        // The count is taken before truncation, so TotalRows reports the full table while RowCount
        // reports what was sent.
        int totalRows = listed.Count;
        if (listed.Count > MaxRows)
        {
            warnings.Add($"Bảng có {listed.Count} dòng — chỉ trả {MaxRows} dòng đầu.");
            listed = listed.Take(MaxRows).ToList();
        }
        // PriceRule is filled only for niem_yet. It states the fare formula that the rows'
        // gia_nen, moc_nen_kg and buoc_kg columns feed into.
        var data = new GetPriceTablesData
        {
            Table = column,
            EffectiveDate = asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            IncludesVat = true,
            VatRate = Clean(vatRate),
            PriceRule = column == "niem_yet"
                ? "Chọn dải cự ly có cu_ly_tu_km < cự ly ≤ cu_ly_den_km. Cân tính cước của đơn = Σ các kiện, mỗi kiện "
                  + "max(cân thực, dài × rộng × cao (cm) ÷ 6.000) kg × số lượng. Dòng fix_price có can_tu_kg ≤ cân ≤ can_den_kg "
                  + "(hai đầu đều gồm; trùng biên thì lấy dòng có can_tu_kg nhỏ hơn) → cước = don_gia. Không có dòng fix_price khớp mà khớp dòng range_step_price → "
                  + "cước = gia_nen + ⌈(cân − moc_nen_kg) ÷ buoc_kg⌉ × don_gia (số bước không âm), với gia_nen = don_gia LỚN NHẤT trong "
                  + "các dòng fix_price của dải và moc_nen_kg = can_den_kg của dòng đó. Giá ĐÃ GỒM VAT (gom_vat); chưa VAT = cước ÷ (1 + "
                  + "thue_suat_vat), làm tròn sau cùng. Chưa gồm phụ phí khu vực xa, phí thu hộ, phụ phí lấy/giao gõ tay và giảm giá trên đơn."
                : null,
            Rows = new JArray(listed),
            TotalRows = totalRows,
            Freshness = new QueryFreshnessView { LastLoadedAt = source.LastLoadedAt, LastStatus = source.LastStatus },
        };
        var outcome = McpToolOutcome.Ok(data, warnings);
        outcome.RowCount = listed.Count;
        return outcome;
    }

    /// <summary>
    /// Returns the error both as the outcome message and as one issue that names the offending
    /// field.
    /// </summary>
    private static McpToolOutcome Invalid(string field, string message) =>
        McpToolOutcome.Fail("INVALID_PARAM", message,
            new[] { new McpIssue { Code = "INVALID_PARAM", Field = field, Message = message } });

    /// <summary>Bảng gốc: dòng fix_price (khoảng cân → đơn giá) và dòng range_step_price
    /// (giá khoảng theo bước) — đúng hai nhánh của công thức cước, kèm gia_nen/moc_nen_kg của dải.</summary>
    private static List<JObject> ListedRows(AnalyticsPriceTables data, List<string> warnings)
    {
        // General price lines whose route id is not among current routes are counted here. Those
        // lines are left out because the loop below walks routes only.
        var routeIds = data.Routes.Select(r => r.Id).ToHashSet();
        int orphan = data.Prices.Count(p => p.GoodsCategoryId == null && !routeIds.Contains(p.RouteId));
        if (orphan > 0)
        {
            warnings.Add($"{orphan} dòng giá thuộc dải cự ly đã xoá — hệ thống không bao giờ chọn tới, đã bỏ.");
        }
        var rows = new List<JObject>();
        foreach (var route in data.Routes)
        {
            // Only general lines (no goods category) belong to the listed table. Category lines go
            // to bang_gia_loai_hang.
            var lines = data.Prices.Where(p => p.RouteId == route.Id && p.GoodsCategoryId == null).ToList();
            // The base is the fix_price line with the highest price; ties go to the smallest
            // PriceId. Example: with 0–2 kg at 20000 and 2–5 kg at 30000, gia_nen is 30000 and
            // moc_nen_kg is 5. A 1 kg step at 5000 then prices 7.5 kg as 30000 + ⌈2.5/1⌉×5000 =
            // 45000.
            var baseLine = lines
                .Where(p => p.PriceType == PriceType.FixPrice)
                .OrderByDescending(p => p.Value)
                .ThenBy(p => p.PriceId)
                .FirstOrDefault();
            // Sorting by lower weight bound, then price type, then PriceId gives a deterministic
            // row order within each band.
            foreach (var line in lines.OrderBy(p => p.MinWeightKg).ThenBy(p => p.PriceType).ThenBy(p => p.PriceId))
            {
                // buoc_kg, gia_nen and moc_nen_kg are only meaningful for range-step lines, so
                // they are null on every other row.
                var step = line.PriceType == PriceType.RangeStepPrice;
                rows.Add(new JObject
                {
                    ["dai_cu_ly"] = route.Id,
                    ["ten_dai"] = route.Name,
                    ["cu_ly_tu_km"] = Number(route.DistanceMinKm),
                    ["cu_ly_den_km"] = Number(route.DistanceMaxKm),
                    ["kieu_gia"] = McpJson.ToSnakeCase(line.PriceType.ToString()),
                    ["can_tu_kg"] = Number(line.MinWeightKg),
                    ["can_den_kg"] = Number(line.MaxWeightKg),
                    ["buoc_kg"] = Number(step ? line.StepWeightKg : null),
                    ["don_gia"] = Number(line.Value),
                    ["gia_nen"] = Number(step ? baseLine?.Value : null),
                    ["moc_nen_kg"] = Number(step ? baseLine?.MaxWeightKg : null),
                });
            }
            // A second fix_price line at the same top price but a different upper bound makes the
            // base cut-off ambiguous. The row shows the smallest-id choice, and the warning flags
            // the table.
            if (baseLine != null && lines.Any(p => p.PriceType == PriceType.FixPrice
                && p.Value == baseLine.Value && p.MaxWeightKg != baseLine.MaxWeightKg))
            {
                var nen = baseLine;
                warnings.Add($"Dải {route.Name}: nhiều dòng fix_price cùng đơn giá lớn nhất {nen.Value:0} đ nhưng khác "
                    + $"cận trên — hệ thống chọn mốc nền không tất định; moc_nen_kg ở đây theo dòng có mã nhỏ nhất, "
                    + $"cước theo bước có thể lệch. Cần sửa bảng giá.");
            }
            // A band with step lines but no fix_price line has no base price, so gia_nen and
            // moc_nen_kg are null on its step rows.
            if (lines.Any(p => p.PriceType == PriceType.RangeStepPrice) && baseLine == null)
            {
                warnings.Add($"Dải {route.Name}: có dòng theo bước nhưng không có dòng fix_price — hệ thống báo lỗi "
                    + $"\"giá khoảng nhưng giá fix không có\" với cân thuộc dòng đó.");
            }
            // step_price lines are still listed, but the warning says quoting does not use them.
            if (lines.Any(p => p.PriceType == PriceType.StepPrice))
            {
                warnings.Add($"Dải {route.Name}: có dòng step_price — hệ thống không dùng kiểu này khi báo giá (báo lỗi trọng lượng).");
            }
        }
        // Routes exist but no general lines matched any of them, either because there are no lines
        // or because all are orphaned.
        if (data.Routes.Count > 0 && rows.Count == 0)
        {
            warnings.Add($"Chưa có dòng giá công khai nào theo cân.");
        }
        return rows;
    }

    /// <summary>Mốc km từng dải cự ly. Không lưu danh sách cặp tỉnh thuộc dải: so_dong_gia là số dòng
    /// giá chung của dải — nghĩa là số dòng, không phải số tỉnh.</summary>
    private static List<JObject> DistanceBandRows(AnalyticsPriceTables data, List<string> warnings)
    {
        // This warning is added every time, because distance is measured per ward pair and a
        // province pair may fall in two bands.
        warnings.Add("dai_cu_ly: hệ thống không lưu danh sách cặp tỉnh thuộc từng dải — cự ly của một đơn đo theo "
            + "cặp phường gửi – nhận (bảng khoảng cách đã đo, thiếu thì bản đồ), nên cùng một cặp tỉnh "
            + "có thể rơi vào hai dải.");
        // so_dong_gia counts general price lines attached to the band, including every price type.
        return data.Routes.Select(r => new JObject
        {
            ["dai_cu_ly"] = r.Id,
            ["ten_dai"] = r.Name,
            ["cu_ly_tu_km"] = Number(r.DistanceMinKm),
            ["cu_ly_den_km"] = Number(r.DistanceMaxKm),
            ["so_dong_gia"] = data.Prices.Count(p => p.RouteId == r.Id && p.GoodsCategoryId == null),
        }).ToList();
    }

    private static List<JObject> SurchargeRows(AnalyticsPriceTables data, FeeParameters fees, List<string> warnings)
    {
        // The configured divisor is only compared against 6000 for a warning. The row below always
        // reports the constant 6000 with source mac_dinh_trong_code.
        var divisor = fees.Value("VolumetricDivisor").Value;
        if (divisor != null && divisor != 6000m)
        {
            warnings.Add($"FeeConfig VolumetricDivisor = {divisor:0} nhưng đường tính cân của hệ thống dùng hằng "
                + $"{6000m:0} — dòng cấu hình đó chưa có hiệu lực.");
        }
        // Four fixed parameter rows; VatRate is the only one read from dated configuration.
        return new List<JObject>
        {
            ParameterRow("he_so_quy_doi_the_tich", 6000m,
                "mac_dinh_trong_code", null, null,
                "Kg quy đổi = dài × rộng × cao (cm) ÷ hệ số; cân tính cước = max(cân thực, kg quy đổi) "
                + "× số lượng, tính từng kiện rồi cộng."),
            fees.Row("thue_suat_vat", "VatRate",
                "Mọi giá và phụ phí đã gồm VAT; chưa VAT = giá ÷ (1 + thuế suất)."),
            ParameterRow("so_xa_khu_vuc_xa", data.RemoteWards.Count, "cau_hinh", null, null,
                "Số HIỆN TẠI (danh mục xã không lưu lịch sử). Chi tiết từng xã và mức phụ phí: table = khu_vuc_xa."),
            ParameterRow("phu_phi_lay_giao", null, "chua_co", null, null,
                "Phụ phí lấy/giao tận nơi do nhân viên gõ tay trên từng đơn — không có bảng mức."),
        };
    }

    /// <summary>
    /// Threshold and rates come from dated configuration or code defaults. phi_hoan has no value
    /// and is marked chua_co.
    /// </summary>
    private static List<JObject> AddOnRows(FeeParameters fees) => new()
    {
        fees.Row("nguong_thu_ho", "CodFeeThreshold",
            "Tiền thu hộ VƯỢT ngưỡng mới tính phí (bằng ngưỡng thì không)."),
        fees.Row("ty_le_phi_thu_ho", "CodFeeRate",
            "Phí thu hộ = tỷ lệ × tiền thu hộ khi vượt ngưỡng; đã gồm VAT."),
        fees.Row("ty_le_phi_khai_gia", "InsuranceFeeRate",
            "Tham số chừa sẵn — hệ thống CHƯA tính phí khai giá trên đơn."),
        ParameterRow("phi_hoan", null, "chua_co", null, null,
            "Chưa có bảng hay luật phí hoàn (0 ở mọi đơn)."),
    };

    private static List<JObject> RemoteAreaRows(AnalyticsPriceTables data, List<string> warnings)
    {
        // An empty ward list still returns an empty row set, with an explanatory warning.
        if (data.RemoteWards.Count == 0)
        {
            warnings.Add("khu_vuc_xa: chưa xã/phường nào (bộ 2 cấp) được cấu hình phụ phí khu vực xa (Location.Surcharge > 0).");
        }
        // Ward and province codes are normalized through AnalyticsAdminCodes, with a different
        // level argument for each.
        return data.RemoteWards.Select(w => new JObject
        {
            ["xa_phuong"] = AnalyticsAdminCodes.Normalize(w.Code, 3),
            ["ten_xa_phuong"] = w.Name,
            ["tinh"] = AnalyticsAdminCodes.Normalize(w.ProvinceCode, 1),
            ["phu_phi_khu_vuc_xa"] = Number(w.Surcharge),
        }).ToList();
    }

    /// <summary>Bảng giá loại hàng theo dải × lựa chọn.
    /// Sắp xếp tất định: loại hàng → lựa chọn → thứ tự dải → mã dòng giá.</summary>
    private static List<JObject> GoodsCategoryRows(AnalyticsPriceTables data, List<string> warnings)
    {
        // ToDictionary throws on a duplicate route id. routeOrder keeps each band's position in
        // Routes so that bands sort in catalog order.
        var routes = data.Routes.ToDictionary(r => r.Id);
        var routeOrder = data.Routes.Select((r, i) => (r.Id, i)).ToDictionary(x => x.Id, x => x.i);
        var names = data.GoodsCategories.ToDictionary(g => g.Id, g => g.Name);
        // Category lines whose route no longer exists are dropped silently here, unlike the orphan
        // warning in ListedRows.
        var lines = data.Prices.Where(p => p.GoodsCategoryId != null && routes.ContainsKey(p.RouteId))
            .OrderBy(p => p.GoodsCategoryId).ThenBy(p => p.OptionId).ThenBy(p => routeOrder[p.RouteId]).ThenBy(p => p.PriceId)
            .ToList();
        // Added every time: this table covers only band × option grids, not
        // fixed-price-by-attribute categories.
        warnings.Add("bang_gia_loai_hang: chỉ loại hàng có bảng giá theo dải × lựa chọn (cước = don_gia của ô, bỏ hẳn cân); "
            + "loại hàng giá cố định theo lựa chọn thuộc tính chưa có trong bảng này.");
        // A line with an option id but no label means the snapshot predates the label column.
        if (lines.Any(p => p.OptionId != null && p.OptionLabel == null))
        {
            warnings.Add("Một số dòng thiếu tên lựa chọn (tuy_chon = null) — danh mục chưa nạp lại sau khi thêm cột; "
                + "chờ job analytics-nap-dim-dem.");
        }
        // The null-forgiving GoodsCategoryId access is sound because the filter above kept only
        // non-null ids. An unknown category yields a null name.
        return lines.Select(p => new JObject
        {
            ["loai_hang"] = p.GoodsCategoryId,
            ["ten_loai_hang"] = names.TryGetValue(p.GoodsCategoryId!.Value, out var name) ? name : null,
            ["dai_cu_ly"] = p.RouteId,
            ["ten_dai"] = routes[p.RouteId].Name,
            ["tuy_chon_id"] = p.OptionId,
            ["tuy_chon"] = p.OptionLabel,
            ["don_gia"] = Number(p.Value),
        }).ToList();
    }

    /// <summary>
    /// Label and unit come from the "prices" topic metric of the same code. Single throws unless
    /// exactly one metric has that code, so each code used here must be declared in the catalog.
    /// </summary>
    private static JObject ParameterRow(string code, decimal? value, string source, DateTime? from, DateTime? to, string note)
    {
        var metric = AnalyticsCatalog.FindTopic("prices").Metrics.Single(m => m.Code == code);
        return new JObject
        {
            ["ma"] = code,
            ["nhan"] = metric.Label,
            ["gia_tri"] = Number(value),
            ["don_vi"] = metric.Unit,
            ["nguon"] = source,
            ["hieu_luc_tu"] = from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["hieu_luc_den"] = to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["ghi_chu"] = note,
        };
    }

    /// <summary>
    /// Dividing by a 1 with 28 decimal places strips trailing zeros from the decimal's scale, so
    /// 0.080 becomes 0.08 and 6000.00 becomes 6000.
    /// </summary>
    private static decimal Clean(decimal value) => value / 1.0000000000000000000000000000m;

    /// <summary>
    /// Whole values within long range are emitted as JSON integers, so 6000.00 is written as 6000.
    /// Other values stay decimal; null becomes JSON null.
    /// </summary>
    private static JToken Number(decimal? value)
    {
        if (value == null)
        {
            return JValue.CreateNull();
        }
        var cleaned = Clean(value.Value);
        return cleaned == decimal.Truncate(cleaned) && cleaned >= long.MinValue && cleaned <= long.MaxValue
            ? new JValue((long)cleaned)
            : new JValue(cleaned);
    }

    /// <summary>
    /// Shape check only; calendar validity is left to TryParseExact.
    /// </summary>
    private static readonly Regex DateValue = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Resolves fee configuration lines at one instant fixed at construction, so every lookup in a
    /// request sees the same moment.
    /// </summary>
    private sealed class FeeParameters
    {
        /// <summary>
        /// Every fee configuration line from the snapshot, all codes together; filtering happens
        /// per lookup.
        /// </summary>
        private readonly IReadOnlyList<AnalyticsFeeConfigLineRow> _rows;
        private readonly DateTime _at;

        public FeeParameters(IReadOnlyList<AnalyticsFeeConfigLineRow> rows, DateOnly date, DateOnly today)
        {
            _rows = rows;
            // For today the current time is used, so a line starting later today does not apply
            // yet. For another date the instant is 23:59:59, so any line starting that day
            // applies.
            _at = date == today ? DateTime.Now : date.ToDateTime(new TimeOnly(23, 59, 59));
        }

        /// <summary>Dòng hiệu lực tại thời điểm — đầu trống là không giới hạn; nhiều dòng thì lấy dòng bắt đầu sau cùng.</summary>
        public (decimal? Value, AnalyticsFeeConfigLineRow? Row) Value(string code)
        {
            // Both bounds are inclusive. When several lines overlap, the latest EffectiveFrom wins
            // (a null start counts as earliest), then the highest FeeConfigId.
            var row = _rows.Where(r => r.Code == code
                    && (r.EffectiveFrom == null || r.EffectiveFrom <= _at)
                    && (r.EffectiveTo == null || r.EffectiveTo >= _at))
                .OrderByDescending(r => r.EffectiveFrom ?? DateTime.MinValue)
                .ThenByDescending(r => r.FeeConfigId)
                .FirstOrDefault();
            return (row?.Value, row);
        }

        public JObject Row(string metricCode, string feeCode, string note)
        {
            // With no line in effect, the code default is used if FeeConfigProvider has one;
            // otherwise the value is null. Either way the source is mac_dinh_trong_code and the
            // validity dates are empty.
            var (value, row) = Value(feeCode);
            return row == null
                ? GetPriceTablesTool.ParameterRow(metricCode, FeeConfigProvider.DefaultValues.TryGetValue(feeCode, out var v) ? v : null,
                    "mac_dinh_trong_code", null, null, note)
                : GetPriceTablesTool.ParameterRow(metricCode, value, "cau_hinh", row.EffectiveFrom, row.EffectiveTo, note);
        }
    }
}
