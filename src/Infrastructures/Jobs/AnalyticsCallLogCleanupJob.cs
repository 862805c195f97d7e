/*
 * Deletes analytics call log rows older than twelve months, only when analytics is enabled. Each
 * pass picks up to BatchSize expired ids, lowest Id first, deletes just those in SQL, and repeats
 * until a pass deletes less than a full batch; the total is logged once at the end.
 */
using Hangfire;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Dọn nhật ký lời gọi AnalyticsCallLog cũ hơn RetentionMonths tháng, xoá từng lô BatchSize dòng cho đến khi hết.
/// </summary>
public class AnalyticsCallLogCleanupJob
{
    public const int RetentionMonths = 12;
    public const int BatchSize = 5000;

    private readonly AnalyticsMcpSettings _settings;
    private readonly LadaDbContext _context;
    private readonly ILogger<AnalyticsCallLogCleanupJob> _logger;

    public AnalyticsCallLogCleanupJob(
        AnalyticsMcpSettings settings,
        LadaDbContext context,
        ILogger<AnalyticsCallLogCleanupJob> logger)
    {
        _settings = settings;
        _context = context;
        _logger = logger;
    }

    /// <summary>Entry point của Hangfire job — xoá AnalyticsCallLog cũ hơn RetentionMonths tháng theo từng lô bằng ExecuteDeleteAsync.</summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task Execute()
    {
        if (!_settings.Enabled)
        {
            _logger.LogInformation("AnalyticsCallLogCleanupJob: Analytics:Enabled = false — bỏ qua dọn nhật ký lời gọi.");
            return;
        }

        // The cutoff is computed once, so every batch uses the same boundary.
        var before = DateTimeOffset.Now.AddMonths(-RetentionMonths);
        var total = 0;
        // With 12,000 expired rows the passes delete 5000, 5000 and 2000; the short last batch
        // ends the loop with total 12,000. With exactly 10,000, the third pass finds no ids and
        // breaks.
        int deleted;
        do
        {
            var ids = await _context.AnalyticsCallLogs
                .Where(l => l.CreatedTime < before)
                .OrderBy(l => l.Id)
                .Select(l => l.Id)
                .Take(BatchSize)
                .ToListAsync();
            if (ids.Count == 0)
            {
                break;
            }

            deleted = await _context.AnalyticsCallLogs
                .Where(l => ids.Contains(l.Id))
                .ExecuteDeleteAsync();
            total += deleted;
        }
        while (deleted == BatchSize);

        _logger.LogInformation("AnalyticsCallLogCleanupJob: đã xoá {Count} dòng AnalyticsCallLog trước {Before:yyyy-MM-dd}.", total, before);
    }
}
