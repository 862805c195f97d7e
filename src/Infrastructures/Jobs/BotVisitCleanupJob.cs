/*
 * Deletes daily bot-visit rows that are older than a retention window taken from the search
 * settings, using one set-based delete. Execute reads the settings, clamps the window, derives a
 * cutoff date from the helper's current time, then deletes rows dated before it. It reports the
 * count both in the returned result and in the log. Failures are logged and rethrown, not turned
 * into a failed result.
 */
using Lada.Framework.Data.Domains.SearchEngines;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.Extensions.Logging;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Dọn lượt bot cũ hơn số ngày giữ lại <c>BotVisitRetentionDays</c> trong cài đặt tìm kiếm (tối thiểu 1 ngày).
/// </summary>
public class BotVisitCleanupJob
{
    private readonly LadaDbContext _context;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<BotVisitCleanupJob> _logger;

    public BotVisitCleanupJob(
        LadaDbContext context,
        ISearchSettingsReader settingsReader,
        ILogger<BotVisitCleanupJob> logger)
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
            // A setting of 0 or a negative number becomes 1, so at least one day of rows is always
            // kept.
            var retentionDays = Math.Max(1, settings.BotVisitRetentionDays);
            // The cutoff is a calendar date. With 30 days and today 31 January, the cutoff is 1
            // January: rows dated 31 December or earlier go, and 1 January stays.
            var nguong = DateOnly.FromDateTime(DateTimeHelper.CurrentTime().DateTime).AddDays(-retentionDays);

            // ExecuteDeleteAsync runs one DELETE in the database without loading entities or
            // needing SaveChanges.
            var deleted = await _context.Set<BotVisitDaily>()
                .Where(x => x.Date < nguong)
                .ExecuteDeleteAsync();

            result.Message = $"Đã xoá {deleted} dòng lượt bot cũ hơn {retentionDays} ngày (trước {nguong:dd/MM/yyyy}).";
            _logger.LogInformation(
                "BotVisitCleanupJob: xoá {Deleted} dòng lượt bot trước ngày {Nguong} (giữ {Days} ngày).",
                deleted, nguong, retentionDays);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "BotVisitCleanupJob: lỗi khi dọn lượt bot.");
            throw;
        }
        return result;
    }
}
