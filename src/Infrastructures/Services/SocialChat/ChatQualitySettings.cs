/*
 * Reads the chat-quality scoring settings through the app config service, one key per call, with
 * no caching, so each getter awaits a fresh lookup. A value that is blank, unparsable or out of
 * range falls back to the class constants instead of failing.
 */
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Đọc cấu hình chấm điểm chất lượng chat từ app config; giá trị thiếu hoặc không
/// hợp lệ thì dùng giá trị mặc định.
/// </summary>
public class ChatQualitySettings : IChatQualitySettings
{
    public const bool DefaultAffectsDistribution = false;
    public const int DefaultMinDays = 14;
    public const int DefaultMinSamples = 20;
    // @constant-rule-exception: CRITERIA-ALGORITHM (fallback only; config key Chat.Quality.DefaultScore is the real setting)
    public const decimal DefaultDefaultScore = 70m;

    private readonly IAppConfigService _appConfigService;

    public ChatQualitySettings(IAppConfigService appConfigService)
    {
        _appConfigService = appConfigService;
    }

    public async Task<bool> AffectsDistributionAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync(
            "Chat.Quality.AffectsDistribution");
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var normalized = raw.Trim();
        // Only "true" in any letter case or "1" enables this; values such as "yes" or "0" give
        // false.
        if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase) || normalized == "1")
            return true;
        return false;
    }

    public Task<int> GetMinDaysAsync() => ReadIntAsync("Chat.Quality.MinDays", DefaultMinDays, 0);

    public Task<int> GetMinSamplesAsync() => ReadIntAsync("Chat.Quality.MinSamples", DefaultMinSamples, 0);

    public async Task<decimal> GetDefaultScoreAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync("Chat.Quality.DefaultScore");
        if (string.IsNullOrWhiteSpace(raw)) return DefaultDefaultScore;
        // Invariant culture means the decimal separator is always a period, whatever the server
        // culture.
        if (!decimal.TryParse(raw.Trim(), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
            return DefaultDefaultScore;
        // The accepted range is 0 to 100 inclusive, so "120" or "-5" yields 70.
        return value < 0 || value > 100 ? DefaultDefaultScore : value;
    }

    /// <summary>
    /// Both callers pass a minimum of 0, so "-3" falls back. "14.5" fails integer parsing and falls
    /// back too.
    /// </summary>
    private async Task<int> ReadIntAsync(string key, int fallback, int minimum)
    {
        var raw = await _appConfigService.GetConfigValueAsync(key);
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        return int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value) && value >= minimum
            ? value
            : fallback;
    }
}
