/*
 * Calls the publish service's status sync once and logs how many articles changed status, together
 * with their ids. Errors are logged and rethrown.
 */
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job chuyển sang <c>Đã đăng</c> các bài đã lên lịch mà giờ đăng đã tới.
/// </summary>
public class ContentStoreSyncPublishedJob
{
    private readonly IContentPublishService _publishService;
    private readonly ILogger<ContentStoreSyncPublishedJob> _logger;

    public ContentStoreSyncPublishedJob(
        IContentPublishService publishService,
        ILogger<ContentStoreSyncPublishedJob> logger)
    {
        _publishService = publishService;
        _logger = logger;
    }

    public async Task Execute()
    {
        try
        {
            var result = await _publishService.SyncPublishedStatus();

            // Zero updates write only a debug line.
            if (result.Updated == 0)
            {
                _logger.LogDebug("ContentStoreSyncPublishedJob: không có bài nào cần đồng bộ");
                return;
            }

            // All changed ids are joined into one comma-separated string, so a large batch
            // produces one long log line.
            _logger.LogInformation(
                "ContentStoreSyncPublishedJob: {Updated} bài chuyển sang Đã đăng (Id: {Ids})",
                result.Updated, string.Join(", ", result.ArticleIds));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ContentStoreSyncPublishedJob: lỗi khi đồng bộ trạng thái đăng");
            throw;
        }
    }
}
