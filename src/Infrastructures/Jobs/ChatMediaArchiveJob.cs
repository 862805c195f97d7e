/*
 * Runs one pass of the chat attachment archive service and logs how many files were stored,
 * already held, left for retry or lost. Hangfire allows only one run at a time, waiting up to 300
 * seconds for the lock, and does not retry automatically. Exceptions are logged and rethrown.
 */
using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job lưu giữ tệp đính kèm của chat về máy chủ.
/// </summary>
public class ChatMediaArchiveJob
{
    private readonly IChatMediaArchiveService _archiveService;
    private readonly ILogger<ChatMediaArchiveJob> _logger;

    public ChatMediaArchiveJob(IChatMediaArchiveService archiveService, ILogger<ChatMediaArchiveJob> logger)
    {
        _archiveService = archiveService;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 300)]
    [AutomaticRetry(Attempts = 0)]
    public async Task Execute()
    {
        try
        {
            var result = await _archiveService.ArchivePendingAsync();

            // Zero processed means nothing was pending, so only a debug line is written and the
            // counts are skipped.
            if (result.Processed == 0)
            {
                _logger.LogDebug("ChatMediaArchiveJob: không còn tệp đính kèm nào chờ lưu");
                return;
            }

            _logger.LogInformation(
                "ChatMediaArchiveJob: đã lưu {DaLuu}, đã nằm sẵn trên máy chủ {SanCo}, thử lại sau {ThuLai}, không cứu được {Mat}",
                result.Archived, result.AlreadyOwn, result.WillRetry, result.Gone);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ChatMediaArchiveJob: lỗi khi lưu tệp đính kèm chat");
            throw;
        }
    }
}
