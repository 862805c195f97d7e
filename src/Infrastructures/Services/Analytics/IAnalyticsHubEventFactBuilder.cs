
/*
 * Builds hub event facts in Nightly or Rebuild mode, returning an AnalyticsHubLoadResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsHubEventFactBuilder
{
    Task<AnalyticsHubLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default);
}
