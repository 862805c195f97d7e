
/*
 * Runs an analytics deploy check and returns its outcome as AnalyticsDeployCheck.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsDeployCheckService
{
    Task<AnalyticsDeployCheck> CheckAsync(CancellationToken cancellationToken = default);
}
