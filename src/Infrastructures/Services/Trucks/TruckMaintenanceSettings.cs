using System.Globalization;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Reads the truck maintenance alert settings from the application configuration.
/// </summary>
public class TruckMaintenanceSettings(IAppConfigService appConfigService) : ITruckMaintenanceSettings
{
    /// <summary>Default warning distance (km) when the setting is missing or invalid.</summary>
    public const int DefaultWarnBeforeKm = 1000;

    /// <summary>Default warning period (days) when the setting is missing or invalid.</summary>
    public const int DefaultWarnBeforeDays = 15;

    /// <summary>Default age (days) after which an odometer reading is stale.</summary>
    public const int DefaultStaleOdoDays = 30;

    /// <inheritdoc />
    public async Task<bool> IsNotificationEnabledAsync()
    {
        // Accepts true or false in any case, or "1" as true; a missing, blank or other value
        // disables notifications.
        var raw = await appConfigService.GetConfigValueAsync("TruckMaintenance.NotificationEnabled");
        return !string.IsNullOrWhiteSpace(raw) && bool.TryParse(raw.Trim(), out var enabled)
            ? enabled
            : raw?.Trim() == "1";
    }

    /// <inheritdoc />
    public async Task<TruckMaintenanceThresholds> GetThresholdsAsync() => new()
    {
        WarnBeforeKm = await ReadPositiveIntAsync("TruckMaintenance.WarnBeforeKm", DefaultWarnBeforeKm),
        WarnBeforeDays = await ReadPositiveIntAsync("TruckMaintenance.WarnBeforeDays", DefaultWarnBeforeDays),
        StaleOdoDays = await ReadPositiveIntAsync("TruckMaintenance.StaleOdoDays", DefaultStaleOdoDays),
    };

    /// <summary>
    /// Reads a positive integer setting, falling back to <paramref name="defaultValue"/>.
    /// </summary>
    private async Task<int> ReadPositiveIntAsync(string key, int defaultValue)
    {
        var raw = await appConfigService.GetConfigValueAsync(key);
        // Invariant culture keeps parsing independent of server locale; zero, negatives,
        // non-numbers and blanks all fall back, so each threshold is always at least 1.
        return !string.IsNullOrWhiteSpace(raw)
            && int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)
            && v > 0
                ? v
                : defaultValue;
    }
}
