/*
 * Reads the chat SLA switch and reminder and reclaim intervals from the app config service,
 * falling back to the class defaults when a value is blank or invalid. Both minute settings share
 * one integer reader with a lower bound of 1.
 */
using Lada.Framework.Infrastructures.Services;
using System.Globalization;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Cấu hình SLA lấy từ AppConfig, có giá trị mặc định. Bị ngắt (kill switch) mặc định TẮT.
    /// </summary>
    public class ChatSlaSettings : IChatSlaSettings
    {
        public const bool DefaultEnabled = false;
        public const int DefaultRemindMinutes = 15;
        public const int DefaultReclaimMinutes = 45;

        private readonly IAppConfigService _appConfigService;

        public ChatSlaSettings(IAppConfigService appConfigService)
        {
            _appConfigService = appConfigService;
        }

        public async Task<bool> IsEnabledAsync()
        {
            var raw = await _appConfigService.GetConfigValueAsync("Chat.Sla.Enabled");
            if (string.IsNullOrWhiteSpace(raw)) return DefaultEnabled;
            var value = raw.Trim();
            // Only "true" (any case) or "1" counts as on after trimming, so "yes" or "0" returns
            // false.
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        public Task<int> GetRemindMinutesAsync()
        {
            return ReadIntAsync("Chat.Sla.RemindMinutes", DefaultRemindMinutes, minimum: 1);
        }

        public Task<int> GetReclaimMinutesAsync()
        {
            return ReadIntAsync("Chat.Sla.ReclaimMinutes", DefaultReclaimMinutes, minimum: 1);
        }

        private async Task<int> ReadIntAsync(string key, int fallback, int minimum)
        {
            var raw = await _appConfigService.GetConfigValueAsync(key);
            if (string.IsNullOrWhiteSpace(raw)) return fallback;
            // Values are parsed with the invariant culture, and a non-integer or a value below the
            // minimum returns the fallback. For example, "0" for the remind setting yields 15.
            return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= minimum
                ? value
                : fallback;
        }
    }
}
