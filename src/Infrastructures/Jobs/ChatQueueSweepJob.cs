/*
 * Runs one sweep of the chat waiting queue at the current time. It logs how the queued
 * conversations were handled: assigned, reported to a team lead, or left waiting because no one is
 * on shift. Errors are logged and rethrown.
 */
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job quét hàng chờ chat: lần tìm các hội thoại đang chờ và thử chia lại cho sale rảnh.
/// </summary>
public class ChatQueueSweepJob
{
    private readonly IChatQueueSweepService _sweepService;
    private readonly ILogger<ChatQueueSweepJob> _logger;

    public ChatQueueSweepJob(
        IChatQueueSweepService sweepService,
        ILogger<ChatQueueSweepJob> logger)
    {
        _sweepService = sweepService;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            var result = await _sweepService.SweepAsync(DateTimeOffset.Now);

            // An empty queue writes only a debug line. The counts below are logged just when
            // something was waiting.
            if (result.QueuedCount == 0)
            {
                _logger.LogDebug("ChatQueueSweepJob: hàng chờ rỗng");
                return;
            }

            _logger.LogInformation(
                "ChatQueueSweepJob: {Cho} hội thoại đang chờ, giao được {Giao}, báo trưởng nhóm {Bao}, chờ người vào ca {KhongAiVaoCa}",
                result.QueuedCount, result.AssignedCount, result.AlertedCount,
                result.SkippedNoOneOnShiftCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatQueueSweepJob: lỗi khi quét hàng chờ chat");
            throw;
        }
    }
}
