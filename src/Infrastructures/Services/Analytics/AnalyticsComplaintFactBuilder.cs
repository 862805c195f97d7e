/*
 * Rebuilds the complaint analytics facts from customer complaints created in the last 400
 * Vietnam-calendar days, enriched with order snapshot data. BuildAsync registers a load run, reads
 * complaints and (only when needed) order snapshots, and passes them to the pure static BuildRows.
 * It then replaces the fact table inside one transaction and records the run's success or failure.
 * The caller's mode is only echoed in the result.
 */
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Nạp khiếu nại: fact từ <see cref="CustomerComplaint"/> (theo ngày tạo) + ghép vận đơn (bưu cục chấp nhận/đích,
/// khối lượng tính cước). Chỉ khiếu nại tạo trong cửa sổ; vẫn dựng lại cả cửa sổ (xóa → tạo lại). Có <see cref="AnalyticsLoadRunRecorder"/>.
/// </summary>
public sealed class AnalyticsComplaintFactBuilder : IAnalyticsComplaintFactBuilder
{
    /// <summary>
    /// Projection of only the complaint columns BuildRows needs, so the query does not load whole
    /// entities.
    /// </summary>
    public sealed record ComplaintRow(
        int Id,
        DateTimeOffset CreatedTime,
        DateTimeOffset? ResolvedTime,
        ComplaintType Type,
        ComplaintStatus Status,
        int? OrderId);

    private readonly LadaDbContext _context;
    private readonly ILogger<AnalyticsComplaintFactBuilder> _logger;

    public AnalyticsComplaintFactBuilder(LadaDbContext context, ILogger<AnalyticsComplaintFactBuilder> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AnalyticsClaimLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The run id is returned in the result and used to close the run on both success and
        // failure.
        var runId = await AnalyticsLoadRunRecorder.StartAsync(_context, "claims", cancellationToken);
        try
        {
            var today = AnalyticsShipmentFactBuilder.VietnamDate(DateTimeOffset.Now);
            // The window is inclusive on both ends, so it covers 401 calendar days counted from
            // today's Vietnam date.
            var from = today.AddDays(-400);
            // Midnight of the window's first day at the Vietnam offset, so the database filter
            // lines up with the calendar dates BuildRows checks.
            var since = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), AnalyticsShipmentFactBuilder.VietnamOffset);

            var complaints = await _context.Set<CustomerComplaint>().AsNoTracking()
                .Where(c => !c.IsDeleted && c.CreatedTime >= since)
                .Select(c => new ComplaintRow(c.Id, c.CreatedTime.GetValueOrDefault(), c.ResolvedTime, c.ComplaintType, c.Status, c.OrderId))
                .ToListAsync(cancellationToken);

            // Snapshots are read only if some complaint has a positive order id. Otherwise an
            // empty map is used, which leaves every agency id at 0 and every weight null.
            var orders = complaints.Any(c => c.OrderId is > 0)
                ? await AnalyticsOrderSnapshot.ReadAllAsync(_context, cancellationToken)
                : new Dictionary<int, AnalyticsOrderSnapshot>();

            var rows = BuildRows(complaints, orders, from, today, DateTimeOffset.Now);

            await using (var tx = await _context.Database.BeginTransactionAsync(cancellationToken))
            {
                // This deletes every existing complaint fact, not just rows in the window. The
                // delete and the insert commit together, so readers never see a half-filled table.
                await _context.AnalyticsComplaintFacts.ExecuteDeleteAsync(cancellationToken);
                _context.AnalyticsComplaintFacts.AddRange(rows);
                await _context.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
            }

            // Detaches the inserted facts so the context does not keep tracking them after the
            // load.
            _context.ChangeTracker.Clear();

            var result = new AnalyticsClaimLoadResult
            {
                LoadRunId = runId,
                Mode = mode,
                From = from,
                To = today,
                Rows = rows.Count,
                WithoutOrder = rows.Count(r => r.OrderId is null),
                OrderNotInFact = rows.Count(r => r.OrderId is not null && r.ChargeWeightKg is null),
                Resolved = rows.Count(r => r.Status == (int)ComplaintStatus.Resolved),
                ElapsedMs = sw.ElapsedMilliseconds
            };
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "success", rows.Count, result.Summary, from);
            _logger.LogInformation("AnalyticsComplaintFactBuilder: nạp khiếu nại xong trong {ElapsedMs}ms — {Summary}", result.ElapsedMs, result.Summary);
            return result;
        }
        catch (Exception ex)
        {
            // Drops any pending tracked rows before the failure is recorded through the same
            // context. The exception is rethrown afterwards.
            _context.ChangeTracker.Clear();
            _logger.LogError(ex, "AnalyticsComplaintFactBuilder: nạp khiếu nại lỗi (LoadRun {LoadRunId})", runId);
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "failed", 0, ex.GetType().Name + ": " + ex.Message, null);
            throw;
        }
    }

    /// <summary>Dựng fact khiếu nại (lọc cửa sổ), kèm số giờ giải quyết.</summary>
    public static List<AnalyticsComplaintFact> BuildRows(IEnumerable<ComplaintRow> complaints, IReadOnlyDictionary<int, AnalyticsOrderSnapshot> orders, DateOnly from, DateOnly to, DateTimeOffset loadedAt)
    {
        // Complaints created outside from..to by Vietnam date are skipped. Zero or negative order
        // ids are treated as no order.
        var rows = new List<AnalyticsComplaintFact>();
        foreach (var c in complaints)
        {
            var createdDate = AnalyticsShipmentFactBuilder.VietnamDate(c.CreatedTime);
            if (createdDate < from || createdDate > to) continue;
            var orderId = c.OrderId is > 0 ? c.OrderId : null;
            var o = orderId is not null && orders.TryGetValue(orderId.Value, out var snap) ? snap : null;
            // Hours are computed only when resolution is not earlier than creation, and are
            // rounded to two places. For example, 90 minutes gives 1.5, and 20 minutes gives
            // 0.3333, which rounds to 0.33.
            decimal? resolveHours = c.ResolvedTime is { } rt && rt >= c.CreatedTime
                ? Math.Round((decimal)(rt - c.CreatedTime).TotalHours, 2, MidpointRounding.AwayFromZero)
                : null;
            rows.Add(new AnalyticsComplaintFact
            {
                ComplaintId = c.Id,
                CreatedDate = createdDate,
                ResolvedDate = c.ResolvedTime is { } rd ? AnalyticsShipmentFactBuilder.VietnamDate(rd) : null,
                ComplaintType = (int)c.Type,
                Status = (int)c.Status,
                OrderId = orderId,
                SourceAgencyId = o?.SourceAgencyId ?? 0,
                DestAgencyId = o?.DestAgencyId ?? 0,
                ChargeWeightKg = o?.ChargeWeightKg,
                ResolveHours = resolveHours,
                LoadedAt = loadedAt
            });
        }
        // ResolvedDate is filled whenever a resolved time exists, even when ResolveHours stayed
        // null.
        return rows;
    }
}
