using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Gộp sự kiện trang bưu cục: lấy dòng thô AgencyWebEvents của từng ngày (theo giờ Việt Nam) ghi vào AgencyWebEventDaily — một dòng cho mỗi bưu cục, mỗi kiểu sự kiện, mỗi ngày.
/// Mỗi lần chạy gộp lại hôm qua và hai ngày trước đó, mỗi ngày trong một transaction (xoá dòng gộp cũ của ngày rồi ghi dòng mới), nên gộp lại cùng dữ liệu cho cùng kết quả.
/// Ngày nào lỗi thì ghi log và tiếp tục các ngày còn lại; cuối cùng ném AggregateException để Hangfire ghi nhận.
/// </summary>
public class AgencyWebEventDailyJob
{
    private readonly LadaDbContext _context;
    private readonly ILogger<AgencyWebEventDailyJob> _logger;

    public AgencyWebEventDailyJob(LadaDbContext context, ILogger<AgencyWebEventDailyJob> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Stops two runs from deleting and rewriting the same days at the same time.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    public async Task Execute()
    {
        var today = AgencyWebEventQueries.TodayVn(DateTimeOffset.Now);
        var errors = new List<Exception>();

        // Walks from oldest to newest: 3, 2, then 1 day back. Today is never aggregated because
        // its events are still arriving.
        for (var back = 3; back >= 1; back--)
        {
            var day = today.AddDays(-back);
            try
            {
                await AggregateDayAsync(day);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "AgencyWebEventDailyJob: lỗi khi gộp sự kiện trang bưu cục ngày {Ngay:yyyy-MM-dd}", day);
                errors.Add(ex);
            }
        }

        if (errors.Count > 0)
        {
            throw new AggregateException($"Gộp sự kiện trang bưu cục lỗi ở {errors.Count} ngày — xem log.", errors);
        }
    }

    /// <summary>Gộp lại một ngày (giờ Việt Nam) trong một transaction, trả về số dòng gộp đã ghi.</summary>
    public async Task<int> AggregateDayAsync(DateTime vnDate)
    {
        // Only the date part is kept, so matching d.Date does not depend on the time or Kind of
        // the input.
        var date = DateTime.SpecifyKind(vnDate.Date, DateTimeKind.Unspecified);
        var (from, to) = AgencyWebEventQueries.DayRange(date);

        // Reading, deleting and inserting share one transaction. If the insert fails, the old
        // daily rows stay in place.
        await using var tx = await _context.Database.BeginTransactionAsync();

        var counts = await AgencyWebEventQueries.Counts(_context.AgencyWebEvents.AsNoTracking(), from, to)
            .ToListAsync();

        // The delete runs directly on the database inside the transaction, so re-running a day
        // replaces its rows instead of duplicating them.
        var removed = await _context.AgencyWebEventDailies
            .Where(d => d.Date == date)
            .ExecuteDeleteAsync();

        var rows = counts.Select(c => new AgencyWebEventDaily
        {
            AgencyId = c.AgencyId,
            Date = date,
            EventType = c.EventType,
            Count = c.Count,
            SessionCount = c.Sessions
        }).ToList();

        try
        {
            _context.AgencyWebEventDailies.AddRange(rows);
            await _context.SaveChangesAsync();
            await tx.CommitAsync();
        }
        finally
        {
            // Detaches the rows so the long-lived context does not keep tracking them across the days
            // of one run.
            foreach (var row in rows)
            {
                _context.Entry(row).State = EntityState.Detached;
            }
        }

        _logger.LogInformation(
            "AgencyWebEventDailyJob: ngày {Ngay:yyyy-MM-dd} — {SoSuKien} sự kiện, {SoDong} dòng gộp (thay {SoDongCu} dòng cũ)",
            date, rows.Sum(r => r.Count), rows.Count, removed);

        return rows.Count;
    }
}
