
/*
 * Builds stop facts by load mode, or for an explicit DateOnly range through BuildRangeAsync.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsStopFactBuilder
{
    Task<AnalyticsStopLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default);

    Task<AnalyticsStopLoadResult> BuildRangeAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default);
}
