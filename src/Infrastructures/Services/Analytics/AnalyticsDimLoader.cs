/*
 * Immutable result types with init-only properties and no logic beyond two derived members: a load
 * result that totals and formats seven per-category counts, and a survey record grouping keyed
 * counts, fee configs and plain tallies.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;
public sealed class AnalyticsDeployCount
{
    /// <summary>
    /// Defaults to an empty string, so an unset key is never null.
    /// </summary>
    public string Key { get; init; } = string.Empty;
    public int Count { get; init; }
}
public sealed class AnalyticsDimLoadResult
{
    public long LoadRunId { get; init; }
    public int Agencies { get; init; }
    public int Locations { get; init; }
    public int GoodsCategories { get; init; }
    public int Vehicles { get; init; }
    public int Routes { get; init; }
    public int Prices { get; init; }
    public int FeeConfigs { get; init; }
    public long ElapsedMs { get; init; }
    /// <summary>
    /// Recomputed on each read from the seven counts only, leaving out LoadRunId and ElapsedMs;
    /// e.g. 2 agencies, 5 locations and 3 prices with the rest zero gives 10.
    /// </summary>
    public int Total => Agencies + Locations + GoodsCategories + Vehicles + Routes + Prices + FeeConfigs;
    /// <summary>
    /// Fixed-order semicolon-separated key=value pairs; with every count zero it reads
    /// agency=0;location=0;goods=0;vehicle=0;route=0;price=0;fee=0.
    /// </summary>
    public string Summary =>
        $"agency={Agencies};location={Locations};goods={GoodsCategories};vehicle={Vehicles};route={Routes};price={Prices};fee={FeeConfigs}";
}
public sealed record AnalyticsDeployConfig(string Key, string Value);
public sealed record AnalyticsDeployClients(int Total, int WithAnalyticsScope);
public sealed class AnalyticsDeployFeeConfig
{
    public string Code { get; init; } = string.Empty;
    public decimal Value { get; init; }
    public DateTime? EffectiveFrom { get; init; }
    public DateTime? EffectiveTo { get; init; }
}
/// <summary>
/// Positional record, so callers must pass arguments in exactly this order, and many adjacent int
/// parameters make a swapped argument compile silently.
/// </summary>
public sealed record AnalyticsDeploySurvey(
    IReadOnlyList<AnalyticsDeployCount> SalesChannels12Months,
    int RemoteSurchargeWards,
    IReadOnlyList<AnalyticsDeployFeeConfig> FeeConfigs,
    int ActiveVehicles,
    int InactiveVehicles,
    int FuelRefills12Months,
    int FuelVehicles12Months,
    int FuelRefillsWithoutDistance12Months,
    int FuelDuplicatesDropped12Months,
    IReadOnlyList<AnalyticsDeployCount> HubEvents12Months,
    int HubEventsByActor12Months,
    IReadOnlyList<AnalyticsDeployCount> Complaints12Months,
    int SaleAgencyMonths12Months,
    int SaleAgencyMonthsSingleSale);
