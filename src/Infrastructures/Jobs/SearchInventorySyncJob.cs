/*
 * Rebuilds the URL inventory by reading the settings and passing their sitemap URL to the
 * inventory service's SyncAsync. The counts it returns are written both into the result message
 * and into the log. Any exception is logged and rethrown so that Hangfire records the run as
 * failed.
 */
using Hangfire;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

//Rebuilds the URL inventory from the sitemap.
public class SearchInventorySyncJob
{
    private readonly ISearchInventoryService _inventoryService;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<SearchInventorySyncJob> _logger;

    public SearchInventorySyncJob(
        ISearchInventoryService inventoryService,
        ISearchSettingsReader settingsReader,
        ILogger<SearchInventorySyncJob> logger)
    {
        _inventoryService = inventoryService;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    //DisableConcurrentExecution: a second copy racing to delete and re-add child rows
    //could transiently fail on a unique constraint.
    [DisableConcurrentExecution(timeoutInSeconds: 0)]
    public async Task<BaseResult> Execute()
    {
        // The result starts as Success; only a thrown exception changes the outcome, and it does
        // so through Hangfire rather than through this object.
        var result = new BaseResult { Result = Result.Success };

        try
        {
            var settings = await _settingsReader.ReadAsync();
            // The whole sync runs in one service call; this job only chooses the sitemap URL from
            // the settings and reports what came back.
            var syncResult = await _inventoryService.SyncAsync(settings.SitemapUrl);

            // The message and the structured log carry the same seven counts.
            result.Message = $"Sitemap {syncResult.UrlsInSitemap} URL: thêm {syncResult.Added}, cập nhật {syncResult.Updated}, " +
                             $"rơi khỏi sitemap {syncResult.Removed}, quay lại {syncResult.Restored}, " +
                             $"trùng trong sitemap {syncResult.DuplicatesInSitemap}, chưa khớp nội dung {syncResult.Unmatched}.";
            _logger.LogInformation(
                "SearchInventorySyncJob: {Total} URL trong sitemap, thêm {Added}, cập nhật {Updated}, rơi {Removed}, quay lại {Restored}, trùng {Duplicates}, chưa khớp {Unmatched}.",
                syncResult.UrlsInSitemap, syncResult.Added, syncResult.Updated, syncResult.Removed,
                syncResult.Restored, syncResult.DuplicatesInSitemap, syncResult.Unmatched);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SearchInventorySyncJob: lỗi khi dựng lại hàng tồn kho URL.");
            // Rethrowing keeps the original stack and marks the Hangfire job as failed instead of
            // returning a failed result.
            throw;
        }

        return result;
    }
}
