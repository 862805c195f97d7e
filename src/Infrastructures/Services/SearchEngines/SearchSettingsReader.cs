/*
 * Builds a SearchSettings snapshot by looking up each configuration key through IAppConfigService
 * and converting its raw string. ReadAsync awaits the keys one after another and hands each to a
 * typed helper. Switches read by ReadBoolAsync default to off, while BotVisitEnabled, read by
 * ReadBoolMacDinhBatAsync, defaults to on. Integers fall back to a per-key default, and the two
 * URLs are trimmed, with null treated as empty.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Đọc <see cref="SearchSettings"/> từ <see cref="IAppConfigService"/>.
///
/// Đọc mỗi lần, không nhớ: cấu hình chỉ đổi khi Admin bấm Lưu.
///
/// Không ném lỗi: thiếu khoá hay giá trị hỏng đều rơi về mặc định an toàn.
/// </summary>
public class SearchSettingsReader : ISearchSettingsReader
{
    /// <summary>
    /// Key names looked up in the configuration store; ReadAsync reads each of these thirteen keys
    /// exactly once.
    /// </summary>
    public static class Keys
    {
        public const string Enabled = "Search.Google.Enabled";
        public const string SubmitEnabled = "Search.Google.SubmitEnabled";
        public const string SiteUrl = "Search.Google.SiteUrl";
        public const string SitemapUrl = "Search.Google.SitemapUrl";
        public const string InspectDailyBudget = "Search.Google.InspectDailyBudget";
        public const string ApiLogRetentionDays = "Search.ApiLogRetentionDays";
        public const string IndexingEnabled = "Search.Google.IndexingEnabled";
        public const string IndexingDailyBudget = "Search.Google.IndexingDailyBudget";
        public const string AnalyticsMinImpressions = "Search.Google.AnalyticsMinImpressions";
        public const string AnalyticsWindowDays = "Search.Google.AnalyticsWindowDays";
        public const string AnalyticsBackfillMonths = "Search.Google.AnalyticsBackfillMonths";
        public const string BotVisitRetentionDays = "Search.BotVisit.RetentionDays";
        public const string BotVisitEnabled = "Search.BotVisit.Enabled";
    }

    private readonly IAppConfigService _appConfigService;

    public SearchSettingsReader(IAppConfigService appConfigService)
    {
        this._appConfigService = appConfigService;
    }

    public async Task<SearchSettings> ReadAsync()
    {
        return new SearchSettings
        {
            Enabled = await ReadBoolAsync(Keys.Enabled),
            SubmitEnabled = await ReadBoolAsync(Keys.SubmitEnabled),
            SiteUrl = (await _appConfigService.GetConfigValueAsync(Keys.SiteUrl) ?? string.Empty).Trim(),
            SitemapUrl = (await _appConfigService.GetConfigValueAsync(Keys.SitemapUrl) ?? string.Empty).Trim(),
            InspectDailyBudget = await ReadIntAsync(Keys.InspectDailyBudget, 300),
            ApiLogRetentionDays = await ReadIntAsync(Keys.ApiLogRetentionDays, 30),
            IndexingEnabled = await ReadBoolAsync(Keys.IndexingEnabled),
            IndexingDailyBudget = await ReadIntAsync(Keys.IndexingDailyBudget, 150),
            AnalyticsMinImpressions = await ReadIntAsync(Keys.AnalyticsMinImpressions, 1),
            AnalyticsWindowDays = await ReadIntAsync(Keys.AnalyticsWindowDays, 10),
            AnalyticsBackfillMonths = await ReadIntAsync(Keys.AnalyticsBackfillMonths, 17),
            BotVisitRetentionDays = await ReadIntAsync(Keys.BotVisitRetentionDays, 90),
            BotVisitEnabled = await ReadBoolMacDinhBatAsync(Keys.BotVisitEnabled)
        };
    }

    private async Task<bool> ReadBoolAsync(string key)
    {
        string? raw = await _appConfigService.GetConfigValueAsync(key);
        // True only when the value parses as true; null, blank or text such as "yes" all give
        // false, so these switches stay off until they are set.
        return bool.TryParse(raw?.Trim(), out bool value) && value;
    }

    /// <summary>Đọc cờ ngược về phía "bật": chỉ nguyên văn "False" mới tắt.</summary>
    private async Task<bool> ReadBoolMacDinhBatAsync(string key)
    {
        string? raw = await _appConfigService.GetConfigValueAsync(key);
        // Opposite fallback to ReadBoolAsync: null or unparseable text gives true, and only a
        // value that parses as false turns the flag off.
        return !bool.TryParse(raw?.Trim(), out bool value) || value;
    }

    private async Task<int> ReadIntAsync(string key, int fallback)
    {
        string? raw = await _appConfigService.GetConfigValueAsync(key);
        if (!int.TryParse(raw?.Trim(), out int value))
        {
            return fallback;
        }
        // Negative numbers are clamped to zero rather than falling back: "-5" gives 0, while "abc"
        // gives the fallback.
        return value < 0 ? 0 : value;
    }
}
