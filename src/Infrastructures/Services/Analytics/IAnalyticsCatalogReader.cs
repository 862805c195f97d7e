
/*
 * Reads per-topic freshness for the analytics catalog and the catalog lists for a single province
 * code.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsCatalogReader
{
    Task<IReadOnlyList<AnalyticsTopicFreshness>> ReadFreshnessAsync(CancellationToken cancellationToken);

    Task<AnalyticsCatalogLists> ReadListsAsync(string provinceCode, CancellationToken cancellationToken);
}
