
/*
 * Builds fuel facts in Nightly or Rebuild mode and returns an AnalyticsFuelLoadResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsFuelFactBuilder
{
    Task<AnalyticsFuelLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default);
}
