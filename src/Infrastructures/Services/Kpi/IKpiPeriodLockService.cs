/*
 * Reports, for a given moment, whether the onboard period is closed.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiPeriodLockService
    {
        Task<bool> IsOnboardPeriodClosedAsync(DateTimeOffset moment);
    }
}
