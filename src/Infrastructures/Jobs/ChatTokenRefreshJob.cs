/*
 * Asks the channel service to refresh the tokens of chat channels close to expiry, passing a fixed
 * two-hour threshold. The service picks the channels that are due and reports how many were
 * considered, refreshed and failed, and those counts are logged. Errors are logged and rethrown.
 */
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job làm mới sớm token của các kênh chat sắp hết hạn.
/// </summary>
public class ChatTokenRefreshJob
{
    private static readonly TimeSpan RefreshThreshold = TimeSpan.FromHours(2);

    private readonly IChatChannelService _chatChannelService;
    private readonly ILogger<ChatTokenRefreshJob> _logger;

    public ChatTokenRefreshJob(
        IChatChannelService chatChannelService,
        ILogger<ChatTokenRefreshJob> logger)
    {
        _chatChannelService = chatChannelService;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            var report = await _chatChannelService.RefreshExpiringTokensAsync(RefreshThreshold);

            // Considered counts the channels within the threshold. Zero means nothing was due, so
            // only a debug line is written.
            if (report.Considered == 0)
            {
                _logger.LogDebug("ChatTokenRefreshJob: không có kênh nào tới ngưỡng làm mới token");
                return;
            }

            _logger.LogInformation(
                "ChatTokenRefreshJob: {Considered} kênh tới ngưỡng, làm mới thành công {Refreshed}, thất bại {Failed}",
                report.Considered, report.Refreshed, report.Failed);

            // Failures get their own warning, because those channels need permissions granted
            // again by hand. The information line above is still written first.
            if (report.Failed > 0)
            {
                _logger.LogWarning(
                    "ChatTokenRefreshJob: {Failed} kênh không làm mới được token, cần cấp quyền lại thủ công",
                    report.Failed);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatTokenRefreshJob: lỗi khi làm mới token kênh chat");
            throw;
        }
    }
}
