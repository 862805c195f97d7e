
/*
 * Builds complaint facts in Nightly or Rebuild mode, returning an AnalyticsClaimLoadResult.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsComplaintFactBuilder
{
    Task<AnalyticsClaimLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default);
}
