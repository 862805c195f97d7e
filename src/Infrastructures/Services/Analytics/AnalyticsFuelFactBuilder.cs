/*
 * Rebuilds the analytics fuel fact table from the fuel refill records. BuildAsync reads every
 * non-deleted refill and a truck-to-agency map, then hands them to BuildRows, which removes
 * duplicates and computes per-truck odometer distances. It then replaces the whole fact table
 * inside one transaction and records the run's outcome through AnalyticsLoadRunRecorder. The load
 * mode is only passed through to the result; every run does a full reload.
 */
using System.Diagnostics;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Xây <c>analytic.FuelFacts</c> từ bảng nghiệp vụ <c>dbo.FuelRefills</c> (one-way, không đụng OLTP).
/// Bỏ các lần đổ bị <b>Rejected</b>. <c>DistanceKm</c> đo theo từng xe: chênh Odo so với lần trước trong
/// cùng xe (sắp theo RefillTime, Id); lần đầu của xe hoặc Odo không dương/bất hợp lý thì Null + cờ
/// <c>OdoIssue</c>.
/// </summary>
public sealed class AnalyticsFuelFactBuilder : IAnalyticsFuelFactBuilder
{
    /// <summary>Chênh Odo tối đa hợp lệ giữa hai lần đổ liên tiếp; vượt -> cờ OdoTooLong.</summary>
    public const int MaxDistanceKm = 2000;

    private readonly LadaDbContext _context;
    /// <summary>
    /// Turns truck and driver ids into the VehicleCode and DriverCode stored on each fact, so the
    /// raw ids are not written to the fact rows.
    /// </summary>
    private readonly IAnalyticsCodeHasher _hasher;
    private readonly ILogger<AnalyticsFuelFactBuilder> _logger;

    public AnalyticsFuelFactBuilder(LadaDbContext context, IAnalyticsCodeHasher hasher, ILogger<AnalyticsFuelFactBuilder> logger)
    {
        _context = context;
        _hasher = hasher;
        _logger = logger;
    }

    /// <summary>Bản ghi nguồn từ FuelRefill.</summary>
    public sealed record FuelRefillRow(
        int Id,
        int TruckId,
        int DriverId,
        DateTimeOffset RefillTime,
        decimal ActualLiters,
        decimal Amount,
        int PreviousOdo,
        int CurrentOdo,
        FuelRefillStatus Status);

    /// <summary>
    /// Returns counts for the run and also writes them to the load-run record as its summary. On
    /// any exception it marks the run "failed" and rethrows.
    /// </summary>
    public async Task<AnalyticsFuelLoadResult> BuildAsync(
        AnalyticsShipmentLoadMode mode,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var loadRunId = await AnalyticsLoadRunRecorder.StartAsync(_context, "fuel", cancellationToken);
        int sourceRows = 0;

        try
        {
            // The window is inclusive at both ends, so it covers 401 Vietnam-local days ending
            // today.
            var today = AnalyticsShipmentFactBuilder.VietnamDate(DateTimeOffset.Now);
            const int windowDays = 400;
            var from = today.AddDays(-windowDays);

            // Every refill is read, not only those in the window, so BuildRows can continue each
            // truck's odometer chain from refills that fall before the window.
            var refills = await _context.Set<FuelRefill>()
                .AsNoTracking()
                .Where(r => !r.IsDeleted)
                .Select(r => new FuelRefillRow(
                    r.Id,
                    r.TruckId,
                    r.DriverId,
                    r.RefillTime,
                    r.ActualLiters,
                    r.Amount,
                    r.PreviousOdo,
                    r.CurrentOdo,
                    r.Status))
                .ToListAsync(cancellationToken);
            sourceRows = refills.Count;
            // Trucks missing from this map get AgencyId 0 in BuildRows.
            var agencyOfTruck = await _context.Set<Truck>()
                .AsNoTracking()
                .Select(t => new { t.Id, t.AgencyId })
                .ToDictionaryAsync(t => t.Id, t => t.AgencyId, cancellationToken);

            var rows = BuildRows(refills, agencyOfTruck, from, today, DateTimeOffset.Now);

            await using (var transaction = await _context.Database.BeginTransactionAsync(cancellationToken))
            {
                // The table is emptied and refilled in the same transaction. If a step throws
                // before the commit, disposing the transaction rolls it back, so the previous
                // facts remain.
                await _context.AnalyticsFuelFacts.ExecuteDeleteAsync(cancellationToken);
                _context.AnalyticsFuelFacts.AddRange(rows);
                await _context.SaveChangesAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
            }

            // Clears the inserted entities from tracking so this context can be used again
            // afterwards without holding them.
            _context.ChangeTracker.Clear();

            var result = new AnalyticsFuelLoadResult
            {
                LoadRunId = loadRunId,
                Mode = mode,
                From = from,
                To = today,
                Refills = rows.Count,
                Vehicles = rows.Select(r => r.VehicleCode).Distinct().Count(),
                Pending = rows.Count(r => !r.IsApproved),
                Rejected = refills.Count(r => r.Status == FuelRefillStatus.Rejected && InWindow(r, from, today)),
                Duplicates = rows.Sum(r => r.DroppedDuplicates),
                OdoFirst = rows.Count(r => r.OdoIssue == 1),
                OdoNotPositive = rows.Count(r => r.OdoIssue == 2),
                OdoTooLong = rows.Count(r => r.OdoIssue == 3),
                ElapsedMs = stopwatch.ElapsedMilliseconds
            };

            await AnalyticsLoadRunRecorder.FinishAsync(
                _context, loadRunId, "success", rows.Count, result.Summary, from);
            _logger.LogInformation(
                "AnalyticsFuelFactBuilder: nạp lần đổ dầu xong trong {ElapsedMs}ms — {Summary}",
                result.ElapsedMs, result.Summary);
            return result;
        }
        catch (Exception error)
        {
            // Drops any entities still pending from the failed save so they are not saved again
            // when the failure record is written.
            _context.ChangeTracker.Clear();
            _logger.LogError(error, "AnalyticsFuelFactBuilder: nạp lần đổ dầu lỗi (LoadRun {LoadRunId})", loadRunId);
            await AnalyticsLoadRunRecorder.FinishAsync(
                _context, loadRunId, "failed", 0, $"{error.GetType().Name}: {error.Message}");
            throw;
        }
    }

    /// <summary>Lần đổ có rơi vào cửa sổ ngày [from, to] hay không.</summary>
    private static bool InWindow(FuelRefillRow r, DateOnly from, DateOnly to)
    {
        var d = AnalyticsShipmentFactBuilder.VietnamDate(r.RefillTime);
        return d >= from && d <= to;
    }

    public List<AnalyticsFuelFact> BuildRows(
        IEnumerable<FuelRefillRow> refills,
        IReadOnlyDictionary<int, int> agencyOfTruck,
        DateOnly from,
        DateOnly to,
        DateTimeOffset loadedAt)
    {
        // Bỏ lần đổ bị từ chối; trùng (xe, Odo, số tiền) thì giữ bản Approved, Id nhỏ nhất.
        // Chênh Odo tính theo từng xe, sắp theo RefillTime, Id, kể cả lần đổ nằm ngoài cửa sổ nạp.
        var kept = refills
            .Where(r => r.Status != FuelRefillStatus.Rejected)
            .GroupBy(r => (r.TruckId, r.CurrentOdo, r.Amount))
            .Select(g => (Row: g
                .OrderByDescending(r => r.Status == FuelRefillStatus.Approved)
                .ThenBy(r => r.Id)
                .First(), Duplicates: g.Count() - 1));

        var facts = new List<AnalyticsFuelFact>();
        // Each truck's odometer chain is independent, so the previous reading resets for every
        // truck.
        foreach (var truck in kept.GroupBy(k => k.Row.TruckId))
        {
            int? previousOdo = null;
            foreach (var (r, droppedDuplicates) in truck
                .OrderBy(k => k.Row.RefillTime)
                .ThenBy(k => k.Row.Id))
            {
                // For a truck's first kept refill, the chain has no reading yet and falls back to
                // the row's own PreviousOdo. If that is 0 or negative, previous stays null and the
                // row is flagged 1.
                var previous = previousOdo ?? (r.PreviousOdo > 0 ? r.PreviousOdo : (int?)null);
                var odoIssue = OdoIssueOf(previous, r.CurrentOdo);
                // The chain advances even when the row is flagged or outside the window. For
                // example, with previous 10000 and current 9500, the row gets flag 2, and the next
                // refill is compared against 9500.
                previousOdo = r.CurrentOdo;

                var date = AnalyticsShipmentFactBuilder.VietnamDate(r.RefillTime);
                // This check comes after the chain update, so refills before the window still seed
                // the distance for the first refill inside it.
                if (date < from || date > to)
                    continue;

                // DistanceKm is set only when the flag is 0, and flag 0 implies previous is
                // non-null. Liters are rounded to 3 decimals and the amount to whole units, halves
                // away from zero. The duplicate count is capped at 255 to fit in a byte.
                facts.Add(new AnalyticsFuelFact
                {
                    RefillId = r.Id,
                    RefillDate = date,
                    VehicleCode = _hasher.Hash(AnalyticsCodeKind.Vehicle, r.TruckId),
                    DriverCode = _hasher.Hash(AnalyticsCodeKind.Driver, r.DriverId),
                    AgencyId = agencyOfTruck.TryGetValue(r.TruckId, out var agencyId) ? agencyId : 0,
                    Liters = Math.Round(r.ActualLiters, 3, MidpointRounding.AwayFromZero),
                    AmountInclTax = (long)Math.Round(r.Amount, 0, MidpointRounding.AwayFromZero),
                    DistanceKm = odoIssue == 0 ? r.CurrentOdo - previous!.Value : null,
                    OdoIssue = odoIssue,
                    IsApproved = r.Status == FuelRefillStatus.Approved,
                    DroppedDuplicates = (byte)Math.Min(droppedDuplicates, byte.MaxValue),
                    LoadedAt = loadedAt
                });
            }
        }

        return facts;
    }

    /// <summary>Cờ Odo: 0 hợp lệ; 1 lần đầu; 2 không dương; 3 chênh bất hợp lý.</summary>
    public static byte OdoIssueOf(int? previousOdo, int currentOdo)
    {
        if (previousOdo is null)
            return 1;

        // The subtraction is done in long so extreme int readings cannot overflow.
        var km = (long)currentOdo - previousOdo.Value;
        if (km <= 0)
            return 2;
        // The limit is inclusive. For example, previous 10000 with current 12000 gives 2000 and
        // flag 0, while current 12500 gives 2500 and flag 3.
        if (km > MaxDistanceKm)
            return 3;
        return 0;
    }
}
