/*
 * Builds the analytics data dictionary as one tool call. It optionally narrows the catalog to one
 * requested topic and reads load freshness through IAnalyticsCatalogReader. When include_lists is
 * set it also reads the reference lists, works out the hub agencies from AppConfig and assembles
 * them into a keyed dictionary. Every check along the way appends to one shared warnings list, and
 * that list is handed to the Ok outcome at the end, so any new warning must be added before the
 * outcome is created.
 */
using System.Globalization;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Server;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

public sealed class DescribeCatalogTool : AnalyticsMcpTool<DescribeCatalogInput>
{
    /// <summary>
    /// Also used as the name of the first entry in the Tools view, where this tool puts itself
    /// ahead of the catalog topics.
    /// </summary>
    public const string ToolName = "describe_catalog";
    /// <summary>
    /// AppConfig key read by HubAgenciesAsync and quoted in the empty-hub warning.
    /// </summary>
    public const string HubAgencyIdsConfigKey = "Analytics.HubAgencyIds";

    /// <summary>
    /// The ten list keys that BuildLists may emit; xa_phuong is only emitted when the reader
    /// returns wards.
    /// </summary>
    public static readonly IReadOnlyList<string> ListNames =
        ["chi_nhanh", "trung_tam_khai_thac", "tuyen_xe_tuyen", "dai_cu_ly", "xe", "loai_hang",
            "tinh", "xa_phuong", "bang_gia_cong_khai", "tham_so_cuoc"];

    public DescribeCatalogTool()
        : base(
            ToolName,
            "Từ điển số liệu và danh mục",
            "Từ điển số liệu vận hành của Northwind Freight: các chủ đề " +
            "(shipments, stops, vehicles, prices, revenue, claims, hubs), mã chiều nhóm/lọc, mã chỉ " +
            "tiêu kèm đơn vị + định nghĩa + công thức + status (available/estimated/partial), những " +
            "mục yêu cầu có nêu nhưng hệ thống KHÔNG có dữ liệu (kèm lý do), giới hạn truy vấn, mức cân " +
            "mặc định, và freshness.last_loaded_at theo chủ đề. Gọi TRƯỚC khi nhóm theo chiều lạ. " +
            "include_lists=true kèm danh mục: chi_nhanh, trung_tam_khai_thac, tuyen_xe_tuyen, dai_cu_ly, " +
            "xe (không biển số), loai_hang, tinh, bang_gia_cong_khai, tham_so_cuoc; thêm province_code " +
            "để lấy xa_phuong của một tỉnh. Chỉ đọc, không dữ liệu cá nhân. Cần role Analytics.Read, " +
            "scope analytics:read.\n" +
            "EN: Data dictionary (topics, dimension and metric codes with definitions/formulas, " +
            "unavailable fields with reasons) plus optional reference lists (branches, provinces/wards, " +
            "goods categories, vehicles without plates, distance bands, public price table summary).\n" +
            "Ví dụ: {\"topic\":\"shipments\"} · {\"include_lists\":true,\"province_code\":\"01\"}")
    { }

    protected override async Task<McpToolOutcome> ExecuteAnalyticsAsync(
        DescribeCatalogInput input, IServiceProvider services, CancellationToken cancellationToken)
    {
        // Collects warnings from the topic, freshness, person-code and list checks, in that order,
        // so they reach the caller in the same order.
        var warnings = new List<string>();
        // Mã cũ đi qua alias và được báo trong warnings. Topic chưa định nghĩa (0 chỉ tiêu) vẫn trả
        // outcome Ok kèm warning; chỉ mã không có trong catalog mới là lỗi INVALID_PARAM.
        var topics = AnalyticsCatalog.Topics;
        // Stays null when no topic is asked for, so the output Topic field is null for a
        // full-catalog read.
        string? topicCode = null;
        if (!string.IsNullOrWhiteSpace(input.Topic))
        {
            // The trimmed value is used for both the catalog lookup and the alias check below, so
            // leading or trailing spaces never cause a miss.
            var requested = input.Topic.Trim();
            var found = AnalyticsCatalog.FindTopic(requested);
            if (found is null)
                return McpToolOutcome.Fail("INVALID_PARAM",
                    $"topic \"{requested}\" không có — nhận: {string.Join(", ", AnalyticsCatalog.AcceptedTopicCodes())}",
                    [new McpIssue
                    {
                        Code = "INVALID_PARAM",
                        Field = "topic",
                        Message = "Mã chủ đề không có trong catalog"
                    }]);
            // An alias still resolves through FindTopic, but the caller is told that the code it
            // asked for was swapped.
            if (AnalyticsCatalog.TopicAliases.ContainsKey(requested))
                warnings.Add($"topic \"{requested}\" (T4 query_trips) được thay bằng \"{found.Code}\" " +
                             $"({found.Tool}): hệ thống không có dữ liệu chuyến xe (AN-2).");
            // Warns only for a topic that is unavailable and has neither dimensions nor metrics;
            // an unavailable topic with some fields defined passes silently.
            if (!found.Available && found.Dimensions.Count == 0 && found.Metrics.Count == 0)
                warnings.Add($"Chủ đề {found.Code} chưa định nghĩa trong " +
                             $"{AnalyticsCatalog.ContractVersion} — {found.Stage}.");
            // Narrows the person-code check, the Topics view and RowCount to the single match,
            // while the Tools view further down still lists every catalog topic.
            topics = [found];
            topicCode = found.Code;
        }

        var catalogReader = services.GetRequiredService<IAnalyticsCatalogReader>();
        var freshness = await catalogReader.ReadFreshnessAsync(cancellationToken);
        // The danh_muc row drives both the catalog warning and the top-level
        // Freshness.LastLoadedAt; a missing row leaves that field null.
        var catalogFreshness = freshness.FirstOrDefault(f => f.Topic == "danh_muc");
        // Three outcomes: no row or never loaded gives one warning, a status other than the exact
        // string "success" gives a warning naming the last start and the last good load, and
        // otherwise there is no warning.
        if (catalogFreshness is null || catalogFreshness.LastLoadedAt is null)
            warnings.Add("Danh mục chưa nạp thành công lần nào — job analytics-nap-dim-dem chạy 1:20 sáng " +
                         "(hoặc bấm Chạy ngay ở trang Tác vụ nền).");
        else if (catalogFreshness.LastStatus != "success")
            warnings.Add($"Lượt nạp danh mục gần nhất ({catalogFreshness.LastStartedAt:yyyy-MM-dd HH:mm}) " +
                         $"{catalogFreshness.LastStatus} — danh mục đang là bản của lần thành công " +
                         $"{catalogFreshness.LastLoadedAt:yyyy-MM-dd HH:mm}.");
        // Codes are deduplicated across topics, so a person dimension shared by several topics is
        // named once.
        var personDimensions = topics.SelectMany(t => t.Dimensions).Where(d => d.IsPersonCode)
            .Select(d => d.Code).Distinct().ToList();
        // Because of the short-circuit, the AppConfig lookup runs only when at least one person
        // dimension is in scope.
        if (personDimensions.Count > 0 && !await AnalyticsFactQuery.ExposePersonCodesAsync(services))
            warnings.Add($"Chiều lộ số của từng người ({string.Join(", ", personDimensions)}) đang TẮT theo " +
                         "AppConfig Analytics.ExposePersonCodes — " +
                         "nhóm/lọc theo chúng trả FORBIDDEN.");

        Dictionary<string, object?>? lists = null;
        // Stays 0 without lists, so RowCount then counts catalog entries only.
        var listRows = 0;
        if (input.IncludeLists)
        {
            // The province code is passed untrimmed; Wards is nullable and decides later whether
            // xa_phuong appears at all.
            var data = await catalogReader.ReadListsAsync(input.ProvinceCode, cancellationToken);
            // Hubs are filtered from the agencies just read, so a configured id with no matching
            // agency is dropped.
            var hubs = await HubAgenciesAsync(services, data.Agencies);
            lists = BuildLists(data, hubs, input.ProvinceCode, warnings);
            // Hub rows are added on top of agencies even though each hub is also an agency: 5
            // agencies with 2 hubs contribute 7. The always-empty tuyen_xe_tuyen adds nothing.
            listRows = data.Agencies.Count + data.Provinces.Count + (data.Wards?.Count ?? 0)
                       + data.GoodsCategories.Count + data.Vehicles.Count + data.Routes.Count
                       + data.PublicPrices.Count + data.FeeConfigs.Count + hubs.Count;
        }
        else if (!string.IsNullOrWhiteSpace(input.ProvinceCode))
        {
            // Reached only when lists were not requested, so the code is ignored but the caller is
            // told.
            warnings.Add("province_code chỉ có tác dụng khi include_lists = true — đã bỏ qua.");
        }

        // ToDictionary in Freshness throws ArgumentException if two freshness rows share a Topic.
        var data2 = new DescribeCatalogData
        {
            Topic = topicCode,
            Note =
                $"{AnalyticsCatalog.ContractVersion}: tool đang chạy — " +
                $"{string.Join(", ", AnalyticsMcpTools.All().Select(t => t.ProtocolTool.Name))}. " +
                "Đọc lại describe_catalog khi số hiệu contract đổi. " +
                "Mọi chỉ tiêu tiền chưa VAT, TRỪ giá niêm yết của get_price_tables (gồm VAT, cờ gom_vat) và " +
                "tiền nhiên liệu của query_vehicles (số trên phiếu, gồm thuế, mã *_gom_thue).",
            Tools = AnalyticsCatalog.Topics.Select(t => new CatalogToolView
            {
                Name = t.Tool, Topic = t.Code, Available = t.Available, Stage = t.Stage
            }).Prepend(new CatalogToolView { Name = ToolName, Available = true, Stage = "GĐ A" }).ToList(),
            Freshness = new CatalogFreshnessView
            {
                LastLoadedAt = catalogFreshness?.LastLoadedAt,
                Topics = freshness.ToDictionary(f => f.Topic, f => new CatalogTopicFreshnessView
                {
                    LastLoadedAt = f.LastLoadedAt,
                    LastStatus = f.LastStatus,
                    LastRowCount = f.LastRowCount,
                    CoverFrom = f.CoverFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                })
            },
            Topics = topics.Select(ToView).ToList(),
            Lists = lists
        };
        // Every warning must already be in the list at this point, since it is passed in here.
        var outcome = McpToolOutcome.Ok(data2, warnings);
        // For example, one topic with 6 dimensions and 10 metrics, without lists, gives 16.
        outcome.RowCount = topics.Sum(t => t.Dimensions.Count + t.Metrics.Count) + listRows;
        return outcome;
    }

    /// <summary>
    /// Copies catalog entries into view objects one to one, except that histogram bins are reduced
    /// to their labels.
    /// </summary>
    private static CatalogTopicView ToView(AnalyticsTopic t)
        => new()
        {
            Code = t.Code,
            Label = t.Label,
            Tool = t.Tool,
            Available = t.Available,
            Stage = t.Stage,
            Note = t.Note,
            DateFields = t.DateFields.Select(f => new CatalogDateFieldView { Code = f.Code, Label = f.Label })
                .ToList(),
            DefaultDateField = t.DefaultDateField,
            Dimensions = t.Dimensions.Select(d => new CatalogDimensionView
            {
                Code = d.Code, Label = d.Label, Type = d.Type, Lookup = d.Lookup,
                Values = d.Values, Example = d.Example, Note = d.Note, Status = d.Status
            }).ToList(),
            Metrics = t.Metrics.Select(m => new CatalogMetricView
            {
                Code = m.Code, Label = m.Label, Unit = m.Unit,
                Definition = m.Definition, Formula = m.Formula, Note = m.Note, Status = m.Status
            }).ToList(),
            DefaultMetrics = [.. t.DefaultMetrics],
            Histograms = t.Histograms.Select(h => new CatalogHistogramView
            {
                Code = h.Code, Label = h.Label, Definition = h.Definition, BinCode = h.BinCode,
                Bins = h.Bins.Select(b => b.Label).ToList(),
                PairCountCode = h.PairCountCode, ItemCountCode = h.ItemCountCode, Note = h.Note
            }).ToList(),
            Unavailable = [.. t.Unavailable]
        };

    /// <summary>Trung tâm khai thác = các đơn vị có id khai trong AppConfig Analytics.HubAgencyIds
    /// (mặc định rỗng).</summary>
    private static async Task<List<AnalyticsAgencyRow>> HubAgenciesAsync(
        IServiceProvider services, IReadOnlyList<AnalyticsAgencyRow> agencies)
    {
        // Falls back to an empty string when the key is not set.
        var config = await services.GetRequiredService<IAppConfigService>()
            .GetConfigValueAsync(HubAgencyIdsConfigKey, string.Empty);
        // A set gives constant-time id lookups and removes repeated ids.
        var ids = AnalyticsHubEventFactBuilder.ParseHubIds(config).ToHashSet();
        // Keeps the reader's agency order.
        return agencies.Where(a => ids.Contains(a.Id)).ToList();
    }

    /// <summary>
    /// Returns the lists keyed with ordinal comparison and appends list-specific warnings to the
    /// caller's list as a side effect.
    /// </summary>
    private static Dictionary<string, object?> BuildLists(
        AnalyticsCatalogLists data, List<AnalyticsAgencyRow> hubs, string? provinceCode, List<string> warnings)
    {
        // Hubs are projected to three fields (id, name, current province code), while the other
        // lists are passed through as the reader returned them. dai_cu_ly is filled from
        // data.Routes.
        var lists = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["chi_nhanh"] = data.Agencies,
            ["trung_tam_khai_thac"] = hubs.Select(h => new
            {
                don_vi_id = h.Id,
                ten = h.Name,
                ma_tinh_hien_tai = h.ProvinceCode
            }).ToList(),
            // CỐ Ý rỗng: hệ thống không ghi chuyến xe → describe_catalog cho biết thay vì trả về "bịa".
            ["tuyen_xe_tuyen"] = Array.Empty<object>(),
            ["dai_cu_ly"] = data.Routes,
            ["xe"] = data.Vehicles,
            ["loai_hang"] = data.GoodsCategories,
            ["tinh"] = data.Provinces,
            ["bang_gia_cong_khai"] = data.PublicPrices,
            ["tham_so_cuoc"] = data.FeeConfigs
        };

        // Added on every list build, whatever the data holds.
        warnings.Add("chi_nhanh: trung tâm khai thác gần nhất và km tới trung tâm CHƯA có dữ liệu — " +
                     "không có trường tương ứng.");

        var provinceCodes = data.Provinces.Select(p => p.Code).ToHashSet(StringComparer.Ordinal);
        // Skipped when no provinces came back, since otherwise every agency with a province code
        // would count as an orphan.
        if (provinceCodes.Count > 0)
        {
            // Agencies with a null province code are never counted as orphans.
            var orphans = data.Agencies
                .Where(a => a.ProvinceCode is not null && !provinceCodes.Contains(a.ProvinceCode)).ToList();
            // Names at most ten as Id→ProvinceCode pairs: with 12 orphans the count says 12, ten
            // pairs follow, then ", …".
            if (orphans.Count > 0)
                warnings.Add($"chi_nhanh: {orphans.Count} đơn vị mang mã tỉnh bộ 3 cấp cũ đã sáp nhập, " +
                             $"không có trong tinh ({string.Join(", ", orphans.Take(10).Select(a => $"{a.Id}→{a.ProvinceCode}"))}" +
                             $"{(orphans.Count > 10 ? ", …" : string.Empty)}) " +
                             "— chưa có bảng ánh xạ tỉnh cũ → mới (AN-5).");
        }

        // With no hub ids configured, or none matching an agency, the hub list is empty and this
        // explains why.
        if (hubs.Count == 0)
            warnings.Add("trung_tam_khai_thac rỗng: chưa khai đơn vị nào là trung tâm khai thác " +
                         $"(AppConfig {HubAgencyIdsConfigKey}) — query_hub_throughput trả NO_DATA.");

        // These fixed notes are added on every list build and describe the shape and limits of
        // each list.
        warnings.Add("tuyen_xe_tuyen rỗng: hệ thống không có dữ liệu chuyến xe tuyến " +
                     "(AN-2, câu hỏi Q4).");
        warnings.Add("xe: không có loại xe (Truck.Type đã bỏ) — dùng model và max_payload_kg; xe chỉ " +
                     "có mã băm XE-…, không biển số. max_payload_kg null = chưa khai; payload_basis 2 = " +
                     "khai ≥ 100 ở cột tấn, hiểu là đã nhập theo kg. Số xe / tải trọng theo chi nhánh: " +
                     "query_vehicles table=doi_xe.");
        warnings.Add("tinh: chỉ bộ đơn vị hành chính 2 cấp (mới); đơn trước 06/2026 mang mã bộ 3 cấp cũ " +
                     "(AN-5).");
        warnings.Add("bang_gia_cong_khai: chỉ tóm tắt số dòng giá theo (dải cự ly, loại hàng) — từng " +
                     "dòng giá (ĐÃ GỒM VAT) và luật ra cước: gọi get_price_tables.");
        // The xa_phuong key exists only when the reader returned wards; a null leaves the key out
        // instead of adding an empty list.
        if (data.Wards is { } wards)
        {
            lists["xa_phuong"] = wards;
            // An empty ward list means the trimmed province code matched nothing, and the warning
            // quotes it back.
            if (wards.Count == 0)
                warnings.Add("xa_phuong: không có xã/phường nào thuộc tỉnh mã " +
                             $"\"{provinceCode?.Trim()}\" trong bộ 2 cấp — xem danh sách tinh.");
        }
        // The caller stores this as the Lists field and counts its rows separately.
        return lists;
    }
}
