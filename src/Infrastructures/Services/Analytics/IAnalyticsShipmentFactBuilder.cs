
/*
 * Builds shipment facts either by load mode or for an explicit set of order ids; the load mode
 * enum is also taken by the other fact builders.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Nightly is 1 and Rebuild 2, so default(AnalyticsShipmentLoadMode) is 0 and names neither mode.
/// </summary>
public enum AnalyticsShipmentLoadMode
{
    Nightly = 1,
    Rebuild = 2
}

public interface IAnalyticsShipmentFactBuilder
{
    Task<AnalyticsShipmentLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default);

    Task<AnalyticsShipmentLoadResult> BuildOrdersAsync(IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken = default);
}
