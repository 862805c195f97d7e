using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Ghi một dòng <c>analytics.load_run</c> cho lần nạp/upsert.</summary>
public static class AnalyticsLoadRunRecorder
{
    /// <summary>Mở run `running` và trả về Id của run.</summary>
    public static async Task<long> StartAsync(LadaDbContext context, string topic, CancellationToken cancellationToken)
    {
        // Status starts as "running"; this method only opens the run and returns its Id for the
        // caller to close later.
        var run = new AnalyticsLoadRun { Topic = topic, StartedAt = DateTimeOffset.Now, Status = "running" };
        context.AnalyticsLoadRuns.Add(run);
        await context.SaveChangesAsync(cancellationToken);
        // Entity giữ nguyên sau save — detach để SaveChanges sau không gửi update run cũ.
        context.Entry(run).State = EntityState.Detached;
        // The Id is read after SaveChangesAsync, so it holds the database-generated key rather
        // than the default zero.
        return run.Id;
    }

    /// <summary>
    /// Đóng run: trạng thái (success/failed), số dòng, thông điệp và ngày dữ liệu bắt đầu phủ.
    /// Ghi thẳng vào bảng (không qua change tracker) nên không đụng các entity đang theo dõi.
    /// </summary>
    public static async Task FinishAsync(LadaDbContext context, long runId, string status, int rowCount,
        string? summary = null, DateOnly? coverFrom = null, CancellationToken cancellationToken = default)
    {
        var message = summary is { Length: > 2000 } ? summary[..2000] : summary;
        var finishedAt = DateTimeOffset.Now;
        await context.AnalyticsLoadRuns
            .Where(r => r.Id == runId)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(r => r.Status, status)
                .SetProperty(r => r.FinishedAt, finishedAt)
                .SetProperty(r => r.RowCount, rowCount)
                .SetProperty(r => r.Message, message)
                .SetProperty(r => r.CoverFrom, coverFrom), cancellationToken);
    }
}
