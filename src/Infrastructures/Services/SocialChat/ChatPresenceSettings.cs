/*
 * Reads chat presence and working-hours settings from the app config service by key. A missing,
 * blank or non-integer value falls back to the class default, as does any value below the minimum
 * set for that setting. The working-hours strings go unchanged to ChatWorkingHours.Parse, along
 * with a time zone offset read the same way. This class keeps no cached values, so each call asks
 * the config service again.
 */
using System.Globalization;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public class ChatPresenceSettings(IAppConfigService appConfigService) : IChatPresenceSettings
{
    public const int DefaultMaxSelfStatusMinutes = 120;
    public const int DefaultMaxLeaveDays = 30;
    public const int DefaultDelegateOnLeaveDays = 1;
    public const int DefaultTimeZoneOffsetHours = 7;

    public async Task<ChatWorkingHours> GetWorkingHoursAsync()
    {
        var start = await appConfigService.GetConfigValueAsync("Chat.WorkingHours.Start");
        var end = await appConfigService.GetConfigValueAsync("Chat.WorkingHours.End");
        var breakStart = await appConfigService.GetConfigValueAsync("Chat.WorkingHours.BreakStart");
        var breakEnd = await appConfigService.GetConfigValueAsync("Chat.WorkingHours.BreakEnd");
        var days = await appConfigService.GetConfigValueAsync("Chat.WorkingHours.WorkingDays");

        // An offset below -14 hours, the lowest UTC offset in use, falls back to 7.
        int offset = await ReadIntAsync("App.TimeZoneOffsetHours", DefaultTimeZoneOffsetHours, minimum: -14);

        // The five raw strings may be null or blank and are passed on without checks here.
        return ChatWorkingHours.Parse(start, end, breakStart, breakEnd, days, offset);
    }

    public Task<int> GetMaxSelfStatusMinutesAsync()
        => ReadIntAsync("Chat.Presence.MaxSelfStatusMinutes", DefaultMaxSelfStatusMinutes, minimum: 1);

    public Task<int> GetMaxLeaveDaysAsync()
        => ReadIntAsync("Chat.Presence.MaxLeaveDays", DefaultMaxLeaveDays, minimum: 1);

    /// <summary>
    /// The minimum here is 0, unlike the two settings above, so a configured zero is kept.
    /// </summary>
    public Task<int> GetDelegateOnLeaveDaysAsync()
        => ReadIntAsync("Chat.Presence.DelegateOnLeaveDays", DefaultDelegateOnLeaveDays, minimum: 0);

    private async Task<int> ReadIntAsync(string key, int fallback, int minimum)
    {
        var raw = await appConfigService.GetConfigValueAsync(key);
        // Null, empty or whitespace-only values skip parsing and return the fallback.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // Trims the value and parses it with the invariant culture. For example, " 45 " gives 45,
        // while "0" for MaxSelfStatusMinutes falls below the minimum and returns 120. Input such
        // as "1.5" or "abc" also returns the fallback.
        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            && value >= minimum
                ? value
                : fallback;
    }
}
