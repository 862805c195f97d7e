/*
 * Builds the truck-maintenance AI image-reading settings from six app_config keys. LoadAsync
 * fetches each key once and hands a lookup to Parse, which turns the raw strings into typed values
 * with fallbacks. Parse can also be called on its own with any key lookup.
 */
using System.Globalization;

using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

/// <summary>
/// Cau hinh AI doc anh sua xe — lay tu app_config.
/// </summary>
public sealed record MaintenanceAiSettings(
    bool Enabled,
    int? ProviderId,
    string Model,
    int MaxReadsPerDay,
    int MaxReadsPerUserPerDay,
    int MaxImageEdge)
{
    public const int DefaultMaxReadsPerDay = 200;
    public const int DefaultMaxReadsPerUserPerDay = 30;
    public const int DefaultMaxImageEdge = 2000;
    public const int MinImageEdge = 800;

    /// <summary>
    /// Reading counts as configured only when the feature is on, a positive provider id was parsed,
    /// and the model name is not blank.
    /// </summary>
    public bool IsConfigured => Enabled && ProviderId is > 0 && !string.IsNullOrWhiteSpace(Model);

    public static async Task<MaintenanceAiSettings> LoadAsync(IAppConfigService appConfig)
    {
        var values = new Dictionary<string, string>();
        foreach (var key in new[]
        {
            "TruckMaintenance.Ai.Enabled", "TruckMaintenance.Ai.ProviderId", "TruckMaintenance.Ai.Model",
            "TruckMaintenance.Ai.MaxReadsPerDay", "TruckMaintenance.Ai.MaxReadsPerUserPerDay", "TruckMaintenance.Ai.MaxImageEdge",
        })
        {
            // Missing keys come back as an empty string, so Parse sees "" and falls back to the
            // defaults.
            values[key] = await appConfig.GetConfigValueAsync(key, string.Empty);
        }

        return Parse(key => values.TryGetValue(key, out var v) ? v : null);
    }

    /// <summary>Tach rieng de test parse khong can dich vu.</summary>
    public static MaintenanceAiSettings Parse(Func<string, string?> read)
    {
        ArgumentNullException.ThrowIfNull(read);

        // Only a trimmed, case-insensitive "true" turns the feature on; "1", "yes" or an empty
        // value leave it off.
        var enabled = string.Equals(read("TruckMaintenance.Ai.Enabled")?.Trim(), "true", StringComparison.OrdinalIgnoreCase);
        // NumberStyles.None accepts digits only, so a sign, a non-number or an overflowing value
        // fails, leaves 0 and becomes a null provider.
        _ = int.TryParse(read("TruckMaintenance.Ai.ProviderId")?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var providerId);

        // The image edge is clamped to 800–8000 after the fallback: "500" gives 800, "9000" gives
        // 8000, and "0" or "abc" gives 2000.
        return new MaintenanceAiSettings(
            enabled,
            providerId > 0 ? providerId : null,
            (read("TruckMaintenance.Ai.Model") ?? string.Empty).Trim(),
            NonNegativeOr(read("TruckMaintenance.Ai.MaxReadsPerDay"), DefaultMaxReadsPerDay),
            NonNegativeOr(read("TruckMaintenance.Ai.MaxReadsPerUserPerDay"), DefaultMaxReadsPerUserPerDay),
            Math.Clamp(PositiveOr(read("TruckMaintenance.Ai.MaxImageEdge"), DefaultMaxImageEdge), MinImageEdge, 8000));
    }

    /// <summary>
    /// A minus sign fails to parse, so any parsed value is zero or more, and "0" is kept as 0.
    /// </summary>
    private static int NonNegativeOr(string? raw, int fallback) =>
        int.TryParse(raw?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : fallback;

    /// <summary>
    /// Zero and values that do not parse both fall back, so the edge limit is never 0 before
    /// clamping.
    /// </summary>
    private static int PositiveOr(string? raw, int fallback) =>
        int.TryParse(raw?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : fallback;
}
