using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
///     Dọn dữ liệu cũ của phần công cụ tìm kiếm:
///       - [SearchEngineApiLog]: nhật ký lời gọi API, giữ [SearchSettings.ApiLogRetentionDays] ngày (tối thiểu 1).
///       - [SearchIndexStatusHistory]: lịch sử trạng thái chỉ mục, giữ [HistoryRetentionDays] ngày.
///       - [SearchUrlNotification]: các việc đã gửi và đã khép, cũ hơn hạn giữ nhật ký lời gọi.
/// </summary>
public class SearchApiLogCleanupJob
{
    /// <summary>
    ///     Số ngày giữ lịch sử trạng thái chỉ mục.
    /// </summary>
    public const int HistoryRetentionDays = 180;

    private readonly LadaDbContext _context;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<SearchApiLogCleanupJob> _logger;

    public SearchApiLogCleanupJob(LadaDbContext context, ISearchSettingsReader settingsReader,
        ILogger<SearchApiLogCleanupJob> logger)
    {
        _context = context;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    public async Task<BaseResult> Execute()
    {
        var result = new BaseResult { Result = Result.Success };

        try
        {
            var settings = await _settingsReader.ReadAsync();
            var now = DateTimeHelper.CurrentTime();

            // At least 1 day, so a setting of 0 or a negative number cannot delete every log up to
            // now.
            var logRetentionDays = Math.Max(1, settings.ApiLogRetentionDays);
            var logThreshold = now.AddDays(-logRetentionDays);
            var historyThreshold = now.AddDays(-HistoryRetentionDays);

            // ExecuteDeleteAsync runs each delete directly in the database, without the change
            // tracker. The three deletes are separate statements, so if a later one fails, the
            // earlier ones stay committed.
            var deletedLogs = await _context.Set<SearchEngineApiLog>()
                .Where(x => x.CreatedTime < logThreshold)
                .ExecuteDeleteAsync();

            var deletedHistory = await _context.Set<SearchIndexStatusHistory>()
                .Where(x => x.ChangedAt < historyThreshold)
                .ExecuteDeleteAsync();

            // Only entries that have been sent and closed are removed. NotSent entries and those
            // with no SentAt stay whatever their age, and they use the same cutoff as the call
            // log.
            var deletedNotifications = await _context.Set<SearchUrlNotification>()
                .Where(x => x.Status != SearchNotificationStatus.Pending && x.SentAt != null && x.SentAt < logThreshold)
                .ExecuteDeleteAsync();

            result.Message = $"Đã xoá {deletedLogs} dòng nhật ký lời gọi (quá {logRetentionDays} ngày), " +
                             $"{deletedHistory} dòng lịch sử trạng thái (quá {HistoryRetentionDays} ngày) " +
                             $"và {deletedNotifications} việc đã khép trong hàng đợi thông báo URL.";

            _logger.LogInformation(
                "SearchApiLogCleanupJob: xoá {Logs} nhật ký lời gọi (giữ {LogDays} ngày), " +
                "{History} dòng lịch sử (giữ {HistoryDays} ngày), {Notifications} việc đã khép.",
                deletedLogs, logRetentionDays, deletedHistory, HistoryRetentionDays, deletedNotifications);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SearchApiLogCleanupJob: lỗi khi dọn nhật ký.");
            // The error is logged and then rethrown so the scheduler records the run as failed and
            // can retry it. No failed BaseResult is ever returned.
            throw;
        }


        return result;
    }
}
