
/*
 * Builds the analytics dimensions in one call, taking no load mode.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsDimBuilder
{
    Task<AnalyticsDimLoadResult> BuildAsync(CancellationToken cancellationToken = default);
}
