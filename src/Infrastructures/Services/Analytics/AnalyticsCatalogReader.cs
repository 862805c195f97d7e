/*
 * Reads the analytics tables with fixed SQL through Dapper and opens a new connection on each call
 * from the settings' read connection string. ReadFreshnessAsync returns one row per topic that has
 * any LoadRun row. It joins the topic's latest run by Id with its latest successful finish and its
 * latest recorded CoverFrom. ReadListsAsync sends one batch of seven SELECTs, plus an eighth for
 * wards when a province is given, and reads the result sets in the same order. Every command goes
 * through Command, so both methods share the 30-second timeout and the caller's cancellation
 * token.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Đọc <c>analytics.*</c> cho các tool MCP phi-giao-dịch:
/// danh mục tra cứu, độ tươi dữ liệu, giá công khai.
///
/// <para>Mọi SQL là cố định và tham số hoá, chạy qua <c>SqlMapper</c>. Không truy vấn ad-hoc do khách cung cấp.</para>
/// </summary>
public sealed class AnalyticsCatalogReader : IAnalyticsCatalogReader
{
    /// <summary>Giây — trần SQL của tool.</summary>
    public const int CommandTimeoutSeconds = 30;

    /// <summary>
    /// Only ReadConnectionString is used from these settings.
    /// </summary>
    private readonly AnalyticsMcpSettings _settings;

    /// <summary>
    /// ReadListsAsync reads these SELECTs in this exact order, so reordering, adding or removing a
    /// statement shifts every later result set onto the wrong row type. In the province query, rows
    /// with Level 1 are provinces and rows with Level 3 under the same ProvinceCode are counted as
    /// their wards.
    /// </summary>
    private const string ListsSql = @"
SELECT AgencyId AS Id, Code, Name, [Type], ProvinceCode, ParentId, BranchId, IsActive
FROM analytics.DimAgency ORDER BY AgencyId;

SELECT p.Code, p.Name,
       COUNT(w.LocationId) AS WardCount,
       SUM(CASE WHEN w.IsRemote = 1 THEN 1 ELSE 0 END) AS RemoteWardCount
FROM analytics.DimLocation p
LEFT JOIN analytics.DimLocation w
       ON w.LevelType = @TwoLevel AND w.[Level] = 3 AND w.ProvinceCode = p.Code
WHERE p.LevelType = @TwoLevel AND p.[Level] = 1
GROUP BY p.Code, p.Name
ORDER BY p.Code;

SELECT CategoryId AS Id, Name, ParentId, PricingMode, IsActive
FROM analytics.DimGoodsCategory ORDER BY CategoryId;

SELECT v.VehicleCode AS Code, v.AgencyId, ag.BranchId, v.MaxPayloadKg, v.PayloadBasis, v.Model, v.IsActive
FROM analytics.DimVehicle v LEFT JOIN analytics.DimAgency ag ON ag.AgencyId = v.AgencyId
ORDER BY v.AgencyId, v.VehicleCode;

SELECT RouteId AS Id, Name, DistanceMinKm, DistanceMaxKm
FROM analytics.DimRoute ORDER BY DisplayOrder, DistanceMinKm;

SELECT RouteId, GoodsCategoryId, COUNT(*) AS LineCount,
       MIN(MinWeightKg) AS MinWeightKg, MAX(MaxWeightKg) AS MaxWeightKg
FROM analytics.DimPrice
GROUP BY RouteId, GoodsCategoryId
ORDER BY RouteId, GoodsCategoryId;

SELECT Code, Value, EffectiveFrom, EffectiveTo
FROM analytics.DimFeeConfig ORDER BY Code, EffectiveFrom;
";

    /// <summary>
    /// Appended after ListsSql, so its rows form the last result set. It uses the same Level 3
    /// filter as WardCount, so for a province the ward list has WardCount rows.
    /// </summary>
    private const string WardsSql = @"
SELECT Code, Name, IsRemote, Surcharge
FROM analytics.DimLocation
WHERE LevelType = @TwoLevel AND [Level] = 3 AND ProvinceCode = @ProvinceCode
ORDER BY Code;
";

    public AnalyticsCatalogReader(AnalyticsMcpSettings settings)
    {
        _settings = settings;
    }

    /// <summary>
    /// Topics with no LoadRun rows are missing from the result. The latest run is chosen by the
    /// highest Id, not by time: with success Id 7 finished at 10:00 and failure Id 9, LastStatus is
    /// the failure while LastLoadedAt is 10:00.
    /// </summary>
    public async Task<IReadOnlyList<AnalyticsTopicFreshness>> ReadFreshnessAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(_settings.ReadConnectionString);
        IEnumerable<AnalyticsTopicFreshness> rows = await connection.QueryAsync<AnalyticsTopicFreshness>(Command(
            // Bảng topic đang dùng (khách không chọn topic). Topic chưa từng chạy thành công vẫn xuất hiện với
            // LastLoadedAt = null nhờ LEFT JOIN — client thấy rõ là chưa có dữ liệu.
            // CoverFrom: mốc bắt đầu của lần Success gần nhất có ghi CoverFrom.
            @"SELECT last.Topic,
                         ok.LastLoadedAt,
                         last.Status    AS LastStatus,
                         last.StartedAt AS LastStartedAt,
                         last.[RowCount] AS LastRowCount,
                         last.Message   AS LastMessage,
                         cover.CoverFrom
                  FROM analytics.LoadRun last
                  JOIN (SELECT Topic, MAX(Id) AS Id FROM analytics.LoadRun GROUP BY Topic) m ON m.Id = last.Id
                  LEFT JOIN (SELECT Topic, MAX(FinishedAt) AS LastLoadedAt
                             FROM analytics.LoadRun WHERE Status = @Success GROUP BY Topic) ok ON ok.Topic = last.Topic
                  LEFT JOIN (SELECT Topic, MAX(Id) AS Id
                             FROM analytics.LoadRun WHERE Status = @Success AND CoverFrom IS NOT NULL GROUP BY Topic) cm ON cm.Topic = last.Topic
                  LEFT JOIN analytics.LoadRun cover ON cover.Id = cm.Id
                  ORDER BY last.Topic",
            new { Success = "success" },
            cancellationToken));
        // The rows are materialized before the connection is disposed at the end of the method.
        return rows.ToList();
    }

    public async Task<AnalyticsCatalogLists> ReadListsAsync(string? provinceCode, CancellationToken cancellationToken)
    {
        // A null or whitespace-only code skips the ward query, and Wards then stays null rather
        // than empty.
        bool wantWards = !string.IsNullOrWhiteSpace(provinceCode);
        string sql = ListsSql + (wantWards ? WardsSql : string.Empty);
        await using var connection = new SqlConnection(_settings.ReadConnectionString);
        // The whole batch goes in one round trip. TwoLevel feeds the location queries, and the
        // province code is trimmed, so a padded code still matches. The ProvinceCode parameter is
        // sent as null when the ward query is absent.
        await using var multi = await connection.QueryMultipleAsync(
            Command(sql, new { TwoLevel = 2, ProvinceCode = provinceCode?.Trim() }, cancellationToken));

        // Each ReadAsync consumes the next result set, in the order of the SELECTs in ListsSql.
        var agencies = (await multi.ReadAsync<AnalyticsAgencyRow>()).ToList();
        var provinces = (await multi.ReadAsync<AnalyticsProvinceRow>()).ToList();
        var goods = (await multi.ReadAsync<AnalyticsGoodsCategoryRow>()).ToList();
        var vehicles = (await multi.ReadAsync<AnalyticsVehicleRow>()).ToList();
        var routes = (await multi.ReadAsync<AnalyticsRouteRow>()).ToList();
        var prices = (await multi.ReadAsync<AnalyticsPriceSummaryRow>()).ToList();
        var fees = (await multi.ReadAsync<AnalyticsFeeConfigRow>()).ToList();
        List<AnalyticsWardRow>? wards = null;
        // The eighth result set exists only when WardsSql was appended, so it is read only in that
        // case.
        if (wantWards)
            wards = (await multi.ReadAsync<AnalyticsWardRow>()).ToList();

        return new AnalyticsCatalogLists
        {
            Agencies = agencies,
            Provinces = provinces,
            Wards = wards,
            GoodsCategories = goods,
            Vehicles = vehicles,
            Routes = routes,
            PublicPrices = prices,
            FeeConfigs = fees,
        };
    }

    /// <summary>
    /// Wraps every query with CommandTimeoutSeconds and the caller's token, so a slow statement is
    /// stopped on the server side after 30 seconds.
    /// </summary>
    private static CommandDefinition Command(string sql, object? parameters, CancellationToken cancellationToken) =>
        new CommandDefinition(sql, parameters, commandTimeout: CommandTimeoutSeconds, cancellationToken: cancellationToken);
}
