
/*
 * Reads the active fleet vehicles for analytics as a read-only list.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsFleetReader
{
    Task<IReadOnlyList<AnalyticsFleetVehicle>> ReadActiveAsync(CancellationToken cancellationToken);
}
