
/*
 * Runs a prepared AnalyticsQueryPlan and returns its result; the cancellation token is required.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsQueryExecutor
{
    Task<AnalyticsQueryResult> ExecuteAsync(AnalyticsQueryPlan plan, CancellationToken cancellationToken);
}
