using System.Globalization;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi;

/// <summary>
/// Reads KPI period policy from the app configuration:
/// <list type="bullet">
///   <item>Kpi.EffectiveFrom (yyyy-MM-dd) — cutover date; periods that start before
///   this date are trial periods (no bonus, no drop).</item>
///   <item>Kpi.RecloseWindowDays (int) — days after a period-end onboarding event
///   during which a target can still be re-closed. Default 10.</item>
///   <item>Kpi.EnableBonus (true/false) — master bonus switch; default false.</item>
/// </list>
/// </summary>
public class KpiPeriodSettings : IKpiPeriodSettings
{
    /// <summary>Default re-close window when the config row is absent.</summary>
    public const int DefaultRecloseWindowDays = 10;

    private readonly IAppConfigService _appConfigService;

    public KpiPeriodSettings(IAppConfigService appConfigService)
    {
        _appConfigService = appConfigService;
    }

    public async Task<DateTimeOffset?> GetEffectiveFromAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync("Kpi.EffectiveFrom");
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Only the exact yyyy-MM-dd form is accepted; "2024-3-1" or a time suffix fails and falls
        // back to no cutover.
        if (!DateTime.TryParseExact(raw.Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            // Misconfigured value — treat as absent so the cutover is opt-in
            // rather than crashing on a typo.
            return null;
        }

        // The date is pinned to midnight UTC+7, so it compares directly with MonthStart values.
        return new DateTimeOffset(date, KpiPeriod.Offset);
    }

    public async Task<bool> IsTrialPeriodAsync(int periodYear, int periodMonth)
    {
        var effectiveFrom = await GetEffectiveFromAsync();
        if (effectiveFrom == null)
        {
            // No cutover configured — every period is considered trial,
            // matching "no bonus, no drop" until admin sets EffectiveFrom.
            return true;
        }

        var periodStart = KpiPeriod.MonthStart(periodYear, periodMonth);
        // A month is trial only when it starts strictly before the cutover; a cutover of
        // 2024-03-15 makes March trial and April not.
        return periodStart < effectiveFrom.Value;
    }

    public async Task<int> GetRecloseWindowDaysAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync("Kpi.RecloseWindowDays");
        // Negative or non-numeric values fall back to the default rather than being clamped; 0 is
        // kept as a valid window.
        if (!string.IsNullOrWhiteSpace(raw)
            && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var days)
            && days >= 0)
        {
            return days;
        }

        return DefaultRecloseWindowDays;
    }

    public async Task<bool> IsBonusEnabledAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync("Kpi.EnableBonus");
        // Anything other than "true" in any casing, including null or "1", leaves bonuses off.
        return string.Equals(raw?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
    }
}
