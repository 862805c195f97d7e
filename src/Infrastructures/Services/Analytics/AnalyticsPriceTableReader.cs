/*
 * Loads pricing reference data in one round trip by running a batch of five queries and reading
 * each result set into its own list on AnalyticsPriceTables. The data covers routes, price lines,
 * fee configurations, goods categories and wards with a surcharge.
 */
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public sealed class AnalyticsPriceTableReader(AnalyticsMcpSettings settings) : IAnalyticsPriceTableReader
{
    public const string Sql = """

SELECT RouteId AS Id, Name, DistanceMinKm, DistanceMaxKm
FROM analytics.DimRoute ORDER BY DisplayOrder, DistanceMinKm;

SELECT PriceId, RouteId, GoodsCategoryId, OptionId, OptionLabel, PriceType, MinWeightKg, MaxWeightKg, StepWeightKg, Value, DisplayOrder
FROM analytics.DimPrice ORDER BY RouteId, GoodsCategoryId, OptionId, MinWeightKg, PriceId;

SELECT FeeConfigId, Code, Value, EffectiveFrom, EffectiveTo
FROM analytics.DimFeeConfig ORDER BY Code, EffectiveFrom, FeeConfigId;

SELECT CategoryId AS Id, Name
FROM analytics.DimGoodsCategory ORDER BY CategoryId;

SELECT Code, Name, ProvinceCode, Surcharge
FROM analytics.DimLocation
WHERE LevelType = @TwoLevel AND [Level] = 3 AND Surcharge > 0
ORDER BY ProvinceCode, Code;

""";

    public async Task<AnalyticsPriceTables> ReadAsync(CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(settings.ReadConnectionString);
        // TwoLevel is bound as 2 for the @TwoLevel placeholder. The 30-second timeout applies to
        // the whole five-query batch.
        await using var reader = await connection.QueryMultipleAsync(new CommandDefinition(Sql, new { TwoLevel = 2 }, commandTimeout: 30, flags: CommandFlags.Buffered, cancellationToken: cancellationToken));
        // Result sets must be read in the same order as the SELECTs in Sql, or rows map onto the
        // wrong type. Each set is copied into a list before the reader and connection are disposed
        // when the method returns.
        var tables = new AnalyticsPriceTables
        {
            Routes = (await reader.ReadAsync<AnalyticsRouteRow>()).ToList(),
            Prices = (await reader.ReadAsync<AnalyticsPriceLineRow>()).ToList(),
            FeeConfigs = (await reader.ReadAsync<AnalyticsFeeConfigLineRow>()).ToList(),
            GoodsCategories = (await reader.ReadAsync<AnalyticsGoodsNameRow>()).ToList(),
            RemoteWards = (await reader.ReadAsync<AnalyticsRemoteWardRow>()).ToList(),
        };
        return tables;
    }
}
