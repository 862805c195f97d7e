/*
 * Rebuilds the hub event fact table from the order log for the configured hubs. BuildAsync reads
 * the log window and assigns each step to a hub, using the log's own agency or, failing that, the
 * actor's agency. It groups the steps per order and hub and walks each group in time order to
 * produce arrival and departure rows. The table is then emptied and refilled in one transaction.
 * AnalyticsLoadRunRecorder records the run at its start and again at its end, whether it succeeded
 * or failed.
 */
using System.Diagnostics;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Reads, per (order, hub) in time order, the warehouse steps of the order log: receive into the
/// warehouse (InboundOrder), send on to the next agency (Deploy_Export) and assign for delivery.
/// A receive while not in stock is an arrival (den); again while in stock is a repeat scan; a send
/// while in stock is a departure (di) and closes the stay; an assignment while in stock closes the
/// stay as left for delivery. The whole window is rebuilt on every run.
/// </summary>
public partial class AnalyticsHubEventFactBuilder : IAnalyticsHubEventFactBuilder
{
    /// <summary>
    /// The window reaches back this many days from today's Vietnam date; only log steps created
    /// since the start of that first day are read.
    /// </summary>
    private const int WindowDays = 400;
    /// <summary>
    /// Rows are saved in batches of this size, and the change tracker is cleared after each batch
    /// so tracked entities stay bounded.
    /// </summary>
    private const int InsertChunk = 5000;

    private readonly LadaDbContext _context;
    private readonly IAppConfigService _appConfig;
    private readonly ILogger<AnalyticsHubEventFactBuilder> _logger;

    public AnalyticsHubEventFactBuilder(LadaDbContext context, IAppConfigService appConfig,
        ILogger<AnalyticsHubEventFactBuilder> logger)
    {
        _context = context;
        _appConfig = appConfig;
        _logger = logger;
    }

    /// <summary>
    /// Basis records how the hub was found: 1 when the log line named the agency itself, 2 when it
    /// came from the actor's user record.
    /// </summary>
    private sealed record Step(int OrderId, int Hub, byte Basis, DateTimeOffset Time, TrackActionType Action);

    public async Task<AnalyticsHubLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default)
    {
        var watch = Stopwatch.StartNew();
        var runId = await AnalyticsLoadRunRecorder.StartAsync(_context, "hubs", cancellationToken);
        var to = AnalyticsShipmentFactBuilder.VietnamDate(DateTimeOffset.Now);
        var from = to.AddDays(-WindowDays);
        try
        {
            // With no hub ids configured, no log is read and the run leaves the table empty.
            var hubs = ParseHubIds(await _appConfig.GetConfigValueAsync(HubAgencyIdsConfigKey, string.Empty));
            // The window starts at midnight in the Vietnam offset, so the cut-off follows the
            // local calendar day.
            var since = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), AnalyticsShipmentFactBuilder.VietnamOffset);
            var actions = new[] { TrackActionType.InboundOrder, TrackActionType.Deploy_Export, TrackActionType.OrderPicBeAssignedForDelivery };

            var tracks = hubs.Count == 0
                ? []
                : await _context.Set<OrderTrack>().AsNoTracking()
                    .Where(t => !t.IsDeleted && t.CreatedTime >= since && actions.Contains(t.TrackActionType))
                    .Select(t => new { t.OrderId, t.AgencyId, t.PicId, t.CreatedTime, t.TrackActionType })
                    .ToListAsync(cancellationToken);

            // The log's own agency first; when it wrote none, the actor's current agency.
            var actorIds = tracks.Where(t => t.AgencyId is null && t.PicId is > 0).Select(t => t.PicId!.Value).Distinct().ToList();
            // One query maps every actor needed for the fallback to the agency now on their user
            // record, which may differ from their agency at the time of the scan.
            var actorAgency = actorIds.Count == 0
                ? new Dictionary<int, int?>()
                : await _context.Set<User>().AsNoTracking()
                    .Where(u => actorIds.Contains(u.Id))
                    .ToDictionaryAsync(u => u.Id, u => u.AgencyId, cancellationToken);

            var steps = new List<Step>();
            var byActor = 0;
            foreach (var t in tracks)
            {
                int? hub = t.AgencyId;
                byte basis = 1;
                // An actor missing from the user table, or one whose agency is null, leaves hub
                // null, and the step is dropped below.
                if (hub is null && t.PicId is > 0 && actorAgency.TryGetValue(t.PicId.Value, out var agencyOfActor))
                {
                    hub = agencyOfActor;
                    basis = 2;
                }
                // Steps at agencies outside the configured hubs are discarded; byActor counts only
                // kept steps that used the fallback.
                if (hub is not { } h || !hubs.Contains(h)) continue;
                if (basis == 2) byActor++;
                // A log line without CreatedTime gets the default DateTimeOffset and so sorts
                // first in its group.
                steps.Add(new Step(t.OrderId, h, basis, t.CreatedTime.GetValueOrDefault(), t.TrackActionType));
            }

            var orders = await AnalyticsOrderSnapshot.ReadAllAsync(_context, cancellationToken);
            var now = DateTimeOffset.Now;
            var rows = new List<AnalyticsHubEventFact>();
            int repeats = 0, withoutInbound = 0, leftForDelivery = 0;
            foreach (var group in steps.GroupBy(s => (s.OrderId, s.Hub)))
            {
                // An order missing from the snapshot still produces rows; Row then writes 0 for
                // the source and destination agencies and no weight.
                orders.TryGetValue(group.Key.OrderId, out var order);
                AnalyticsHubEventFact? stay = null;
                var arrivalAt = DateTimeOffset.MinValue;
                // Worked example: receive at 08:00, receive at 09:00, send at 14:30. This gives
                // one repeat scan, a den row with DwellHours 6.5, then a di row. A later receive
                // opens a new stay.
                foreach (var step in group.OrderBy(s => s.Time))
                {
                    // An assignment while not in stock matches no case and is ignored. A stay
                    // still open after the last step stays a den row with no DwellHours and
                    // LeftForDelivery false.
                    switch (step.Action)
                    {
                        case TrackActionType.InboundOrder when stay is null:
                            stay = Row(step, "den", order, now);
                            arrivalAt = step.Time;
                            rows.Add(stay);
                            break;
                        case TrackActionType.InboundOrder:
                            repeats++;
                            break;
                        case TrackActionType.Deploy_Export when stay is not null:
                            // Dwell is measured from the receive that opened the stay, not from
                            // repeat scans, and is rounded to two decimals.
                            stay.DwellHours = Math.Round((decimal)(step.Time - arrivalAt).TotalHours, 2);
                            rows.Add(Row(step, "di", order, now));
                            stay = null;
                            break;
                        case TrackActionType.Deploy_Export:
                            withoutInbound++;
                            break;
                        // Leaving for delivery closes the stay without a di row and without
                        // setting DwellHours.
                        case TrackActionType.OrderPicBeAssignedForDelivery when stay is not null:
                            stay.LeftForDelivery = true;
                            leftForDelivery++;
                            stay = null;
                            break;
                    }
                }
            }

            // The delete and the inserts share one transaction. If any step fails, disposing
            // without commit rolls back, and the previous table content remains.
            await using (var transaction = await _context.Database.BeginTransactionAsync(cancellationToken))
            {
                // ExecuteDeleteAsync runs directly in the database and removes every row, because
                // the whole window is rebuilt on each run.
                await _context.AnalyticsHubEventFacts.ExecuteDeleteAsync(cancellationToken);
                foreach (var chunk in rows.Chunk(InsertChunk))
                {
                    _context.AnalyticsHubEventFacts.AddRange(chunk);
                    await _context.SaveChangesAsync(cancellationToken);
                    _context.ChangeTracker.Clear();
                }
                await transaction.CommitAsync(cancellationToken);
            }

            var result = new AnalyticsHubLoadResult
            {
                LoadRunId = runId,
                Mode = mode,
                From = from,
                To = to,
                Hubs = hubs,
                Rows = rows.Count,
                Inbound = rows.Count(r => r.Direction == "den"),
                Outbound = rows.Count(r => r.Direction == "di"),
                ByActor = byActor,
                RepeatScans = repeats,
                WithoutInbound = withoutInbound,
                LeftForDelivery = leftForDelivery,
                ElapsedMs = watch.ElapsedMilliseconds,
            };
            // The run record gets the summary and the window start; the row count covers den and
            // di rows together.
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "success", rows.Count, result.Summary, from);
            _logger.LogInformation("AnalyticsHubEventFactBuilder: nạp lượt qua trung tâm xong — {Summary}", result.Summary);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Detaches any facts added before the failure, so the context handed to FinishAsync
            // holds no pending inserts.
            _context.ChangeTracker.Clear();
            _logger.LogError(ex, "AnalyticsHubEventFactBuilder: nạp lượt qua trung tâm lỗi (LoadRun {LoadRunId})", runId);
            await AnalyticsLoadRunRecorder.FinishAsync(_context, runId, "failed", 0, $"{ex.GetType().Name}: {ex.Message}");
            // The failure is recorded and then rethrown. Cancellation skips this block, so a
            // cancelled run is not marked failed here.
            throw;
        }
    }

    /// <summary>
    /// EventDate is the Vietnam calendar date of the step, so a step just after local midnight
    /// lands on the new day. LoadedAt is the same instant for every row of one run.
    /// </summary>
    private static AnalyticsHubEventFact Row(Step step, string direction, AnalyticsOrderSnapshot? order, DateTimeOffset now) => new()
    {
        EventDate = AnalyticsShipmentFactBuilder.VietnamDate(step.Time),
        AgencyId = step.Hub,
        AgencyBasis = step.Basis,
        Direction = direction,
        OrderId = step.OrderId,
        SourceAgencyId = order?.SourceAgencyId ?? 0,
        DestAgencyId = order?.DestAgencyId ?? 0,
        ChargeWeightKg = order?.ChargeWeightKg,
        LoadedAt = now,
    };
}
