/*
 * Reads KPI period settings asynchronously: an optional effective-from date, a trial check for
 * each year and month, the reclose window in days, and the bonus switch. Also holds their
 * configuration key names.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    public interface IKpiPeriodSettings
    {
        Task<DateTimeOffset?> GetEffectiveFromAsync();
        Task<bool> IsTrialPeriodAsync(int periodYear, int periodMonth);
        Task<int> GetRecloseWindowDaysAsync();
        Task<bool> IsBonusEnabledAsync();
    }

    public static class KpiConfigKeys
    {
        public const string EffectiveFrom = "Kpi.EffectiveFrom";
        public const string RecloseWindowDays = "Kpi.RecloseWindowDays";
        public const string EnableBonus = "Kpi.EnableBonus";
    }
}
