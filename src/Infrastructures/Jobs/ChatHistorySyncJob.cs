/*
 * Runs one pass of the chat history sync service and logs its counts. The Hangfire attributes stop
 * two runs from overlapping, with a second run waiting up to 300 seconds for the lock. They also
 * turn off automatic retries, so a failed run is logged, rethrown and left for the next scheduled
 * run.
 */
using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job kéo lịch sử hội thoại chat từ nền tảng về, chỉ chèn các tin còn thiếu.
/// </summary>
public class ChatHistorySyncJob
{
    private readonly IChatHistorySyncService _historySyncService;
    private readonly ILogger<ChatHistorySyncJob> _logger;

    public ChatHistorySyncJob(IChatHistorySyncService historySyncService, ILogger<ChatHistorySyncJob> logger)
    {
        _historySyncService = historySyncService;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    [AutomaticRetry(Attempts = 0)]
    public async Task Execute()
    {
        try
        {
            var result = await _historySyncService.SyncPendingAsync();

            // A pass that processed no conversations writes only a debug line, so idle runs stay
            // out of the information log.
            if (result.Processed == 0)
            {
                _logger.LogDebug("ChatHistorySyncJob: không có hội thoại mới nào chờ kéo lịch sử");
                return;
            }

            _logger.LogInformation(
                "ChatHistorySyncJob: đã hỏi {SoHoiThoai} hội thoại, chèn {SoTin} tin còn thiếu, nền tảng từ chối {TuChoi}, thử lại sau {ThuLai}",
                result.Processed, result.Inserted, result.Failed, result.WillRetry);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatHistorySyncJob: lỗi khi kéo lịch sử hội thoại chat");
            throw;
        }
    }
}
