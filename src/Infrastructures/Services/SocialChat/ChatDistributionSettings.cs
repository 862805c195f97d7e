using System.Globalization;
using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>
/// Tra các khóa cấu hình chia khách qua <see cref="IAppConfigService"/>.
/// </summary>
public class ChatDistributionSettings : IChatDistributionSettings
{
    /// <summary>
    /// Bắt đầu chế độ quan sát — đúng yêu cầu PO "Nhật ký dry-run an toàn".
    /// Chưa có khóa này thì coi như đang bật, không tự ý chia thật.
    /// </summary>
    public const bool DefaultDryRun = true;

    public const int DefaultMaxOpenPerStaff = 30;
    public const int DefaultReleaseCooldownMinutes = 30;
    public const int DefaultQueueAlertMinutes = 15;

    private readonly IAppConfigService _appConfigService;

    public ChatDistributionSettings(IAppConfigService appConfigService)
    {
        _appConfigService = appConfigService;
    }

    public async Task<bool> IsDryRunAsync()
    {
        var raw = await _appConfigService.GetConfigValueAsync("Chat.Distribution.DryRun");
        if (string.IsNullOrWhiteSpace(raw))
        {
            // A missing or blank key keeps dry run on, so nothing is really assigned until the
            // setting is written explicitly.
            return DefaultDryRun;
        }

        var normalized = raw.Trim();
        // Only true, false, 1 and 0 are recognised, with case and surrounding spaces ignored; a
        // value such as yes falls back to dry run.
        if (normalized.Equals("true", StringComparison.OrdinalIgnoreCase) || normalized == "1")
        {
            return true;
        }

        if (normalized.Equals("false", StringComparison.OrdinalIgnoreCase) || normalized == "0")
        {
            return false;
        }

        // Giá trị lạ không tự suy diễn thành "chế độ thật": giữ chế độ quan sát.
        return DefaultDryRun;
    }

    public Task<int> GetMaxOpenPerStaffAsync()
    {
        return ReadIntAsync(
            "Chat.Distribution.MaxOpenPerStaff",
            DefaultMaxOpenPerStaff,
            minimum: 1);
    }

    public Task<int> GetReleaseCooldownMinutesAsync()
    {
        return ReadIntAsync(
            "Chat.Distribution.ReleaseCooldownMinutes",
            DefaultReleaseCooldownMinutes,
            minimum: 0);
    }

    public Task<int> GetQueueAlertMinutesAsync()
    {
        return ReadIntAsync(
            "Chat.Queue.AlertMinutes",
            DefaultQueueAlertMinutes,
            minimum: 1);
    }

    private async Task<int> ReadIntAsync(string key, int fallback, int minimum)
    {
        var raw = await _appConfigService.GetConfigValueAsync(key);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return fallback;
        }

        // Invariant culture and integer style reject values such as 1,000 or 2.5. Non-numeric or
        // below-minimum values fall back to the default and are not clamped to the minimum.
        return int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed >= minimum
            ? parsed
            : fallback;
    }
}
