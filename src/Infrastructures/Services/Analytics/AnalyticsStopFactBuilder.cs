/*
 * Builds the stop fact table from shipment facts. It loads pickup and delivery events for a date
 * range, gives each event its tracked timestamp and normalized sender or receiver address, then
 * merges each driver's adjacent events within one day into stops and overwrites the stored stops
 * for that range. RunAsync chooses the range, calls LoadEventsAsync, LoadAgencyAddressesAsync and
 * GroupStops in that order, and writes the result month by month. GroupStops relies on SameStop,
 * SameWard, DifferentWard and ToStop to decide where a stop ends and to set its burst and agency
 * flags. Each run is recorded through AnalyticsLoadRunRecorder and finished as success or failed,
 * all through the one injected context.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// Tổng hợp ĐIỂM DỪNG từ sự kiện lấy/giao.
/// Gộp theo (tài xế, ngày): các sự kiện liên tiếp ≤ gapMinutes (mặc định 30 phút)
/// cùng loại, cùng phường, cùng địa chỉ ⇒ một điểm dừng (ShipmentCount đếm distinct
/// OrderId, Definition DD-1). Burst & IsAtAgency là FLAG trên điểm dừng; idempotent
/// theo khoảng ngày ghi đè.
/// </summary>
public sealed class AnalyticsStopFactBuilder : IAnalyticsStopFactBuilder
{
    /// <summary>Khóa cài đặt trong <see cref="IAppConfigService"/> cho cửa sổ GỘP điểm dừng (phút).</summary>
    public const string GapMinutesConfigKey = "Analytics.StopGapMinutes";

    /// <summary>Cửa sổ gộp nhỏ nhất / lớn nhất cho phép (phút).</summary>
    public const int MinGapMinutes = 1;
    public const int MaxGapMinutes = 240;

    /// <summary>Cửa sổ burst: điểm dừng bắt đầu trong vòng 60s sau điểm dừng trước, khác phường.</summary>
    public const int BurstSeconds = 60;

    /// <summary>Phạm vi nạp mặc định khi chạy tự động (ngày).</summary>
    public const int RecentDays = 35;

    /// <summary>
    /// Number of order ids sent per query when fetching time tracks and addresses, which keeps each
    /// Contains list bounded. For example, 2,500 facts take three round trips of 1,000, 1,000 and
    /// 500 ids.
    /// </summary>
    public const int OrderBatchSize = 1000;

    private readonly LadaDbContext _context;
    private readonly IAppConfigService _appConfig;
    private readonly ILogger<AnalyticsStopFactBuilder> _logger;

    public AnalyticsStopFactBuilder(
        LadaDbContext context,
        IAppConfigService appConfig,
        ILogger<AnalyticsStopFactBuilder> logger)
    {
        _context = context;
        _appConfig = appConfig;
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<AnalyticsStopLoadResult> BuildAsync(
        AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default)
        => RunAsync(mode, null, null, cancellationToken);

    /// <inheritdoc />
    public Task<AnalyticsStopLoadResult> BuildRangeAsync(
        DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
        => RunAsync(null, from, to, cancellationToken);

    /// <summary>
    /// Shared body of both entry points. Two explicit dates override the mode; with null dates the
    /// range comes from the mode. The load run is opened before the try block, so its id can be
    /// excluded from the last-success lookup and still be closed as failed.
    /// </summary>
    private async Task<AnalyticsStopLoadResult> RunAsync(
        AnalyticsShipmentLoadMode? mode, DateOnly? explicitFrom, DateOnly? explicitTo,
        CancellationToken ct)
    {
        var stopwatch = Stopwatch.StartNew();
        var runId = await AnalyticsLoadRunRecorder.StartAsync(_context, "stops", ct);
        try
        {
            var gapMinutes = await ReadGapMinutesAsync();
            // Today is converted with the same VietnamDate helper used for every event and stop
            // date, so range bounds and stop dates are compared on one calendar.
            var vietnamToday = AnalyticsShipmentFactBuilder.VietnamDate(DateTimeOffset.Now);

            DateOnly from, to;
            DateOnly? horizonFrom = null;           // Rebuild: xóa điểm dừng cũ hơn khoảng nạp
            if (explicitFrom.HasValue && explicitTo.HasValue)
            {
                from = explicitFrom.Value;
                to = explicitTo.Value;
            }
            else if (mode == AnalyticsShipmentLoadMode.Rebuild)
            {
                // Rebuild covers the last 400 days and keeps that lower bound in horizonFrom, so
                // stops older than it are deleted after the chunks are written.
                from = vietnamToday.AddDays(-400);
                to = vietnamToday;
                horizonFrom = from;
            }
            else
            {
                // AUTO: nạp lùi RecentDays ngày, nới thêm theo lần nạp thành công gần nhất
                // và theo các fact vận đơn mới nạp lại từ lần nạp shipments gần nhất.
                from = vietnamToday.AddDays(-RecentDays);
                to = vietnamToday;
                // The current run is excluded by id because it was recorded just above. The range
                // widens only when the day before the last success is earlier than RecentDays ago;
                // for example, a last success 50 days back moves from to 51 days back.
                var lastOk = await _context.AnalyticsLoadRuns
                    .AsNoTracking()
                    .Where(r => r.Topic == "stops" && r.Status == "success" && r.Id != runId)
                    .MaxAsync(r => (System.DateTimeOffset?)r.StartedAt, ct);
                if (lastOk.HasValue)
                {
                    var fromLast = AnalyticsShipmentFactBuilder.VietnamDate(lastOk.Value).AddDays(-1);
                    if (fromLast < from) from = fromLast;
                }

                // Shipment facts reloaded since the last successful shipments run can carry older
                // pickup or delivery dates, so from moves back to the earliest of them, floored at
                // 400 days ago. When no facts were reloaded, both minimums are null and the range
                // is unchanged.
                var lastShipments = await _context.AnalyticsLoadRuns
                    .AsNoTracking()
                    .Where(r => r.Topic == "shipments" && r.Status == "success")
                    .MaxAsync(r => (System.DateTimeOffset?)r.StartedAt, ct);
                if (lastShipments.HasValue)
                {
                    var reloadedFacts = _context.AnalyticsShipmentFacts
                        .AsNoTracking()
                        .Where(f => f.LoadedAt >= lastShipments.Value);
                    var minPickup = await reloadedFacts.MinAsync(f => f.PickupDate, ct);
                    var minDelivery = await reloadedFacts.MinAsync(f => f.DeliveryDate, ct);
                    var softMin = new[] { minPickup, minDelivery }.Where(d => d.HasValue).Min();
                    var autoHorizonFloor = vietnamToday.AddDays(-400);
                    if (softMin.HasValue && softMin.Value < from)
                    {
                        from = softMin.Value < autoHorizonFloor ? autoHorizonFloor : softMin.Value;
                    }
                }
            }

            // The check sits inside the try block, so a reversed explicit range is still recorded
            // as a failed run before the exception propagates.
            if (from > to)
            {
                throw new ArgumentException($"Khoảng ngày ngược: {from:yyyy-MM-dd} > {to:yyyy-MM-dd}.");
            }

            var stats = new StopBuildStats();
            var events = await LoadEventsAsync(from, to, stats, ct);
            var agencyAddresses = await LoadAgencyAddressesAsync(ct);
            var loadedAt = DateTimeOffset.Now;
            // All stops for the range are built in memory first. The lookup lets each month chunk
            // pick its days without rescanning the list, and a day with no stops yields an empty
            // sequence.
            var stops = GroupStops(events, gapMinutes, agencyAddresses, loadedAt);
            var stopsByDate = stops.ToLookup(s => s.StopDate);

            // Ghi đè theo từng tháng: xóa điểm dừng cũ trong khoảng rồi chèn lại, mỗi tháng một giao dịch.
            var chunkStart = from;
            // Each chunk ends at its month's last day or at to, whichever comes first. For
            // example, a range from the 20th of a 30-day month to the 5th of the month after next
            // is written as 20–30, then the whole next month, then 1–5.
            while (chunkStart <= to)
            {
                ct.ThrowIfCancellationRequested();
                var monthEnd = new DateOnly(chunkStart.Year, chunkStart.Month, 1).AddMonths(1).AddDays(-1);
                var chunkEnd = monthEnd < to ? monthEnd : to;
                var chunk = new List<AnalyticsStopFact>();
                for (var day = chunkStart; day <= chunkEnd; day = day.AddDays(1))
                {
                    chunk.AddRange(stopsByDate[day]);
                }

                var rangeStart = chunkStart;
                var rangeEnd = chunkEnd;
                // Delete and insert share one transaction, so a failure inside a month leaves that
                // month's earlier stops in place. Months already committed stay rewritten.
                await using (var transaction = await _context.Database.BeginTransactionAsync(ct))
                {
                    await _context.AnalyticsStopFacts
                        .Where(f => f.StopDate >= rangeStart && f.StopDate <= rangeEnd)
                        .ExecuteDeleteAsync(ct);
                    _context.AnalyticsStopFacts.AddRange(chunk);
                    await _context.SaveChangesAsync(ct);
                    await transaction.CommitAsync(ct);
                }

                // Clearing the tracker after each month stops inserted facts from piling up in the
                // context across a long range.
                _context.ChangeTracker.Clear();
                chunkStart = chunkEnd.AddDays(1);
            }

            var removed = 0;
            // Only Rebuild removes stops older than the loaded range. This delete runs after the
            // chunk loop, outside any chunk transaction.
            if (horizonFrom.HasValue)
            {
                removed = await _context.AnalyticsStopFacts
                    .Where(f => f.StopDate < from)
                    .ExecuteDeleteAsync(ct);
            }

            // Mode is null for an explicit range. NoAddress counts events whose address normalized
            // to null. NoWard counts events with no matching address row or a non-positive ward.
            var summary = new AnalyticsStopLoadResult
            {
                LoadRunId = runId,
                Mode = explicitFrom.HasValue ? null : mode,
                From = from,
                To = to,
                GapMinutes = gapMinutes,
                Events = events.Count,
                Stops = stops.Count,
                Skipped = stats.Skipped,
                NoAddress = events.Count(ev => ev.Address is null),
                NoWard = events.Count(ev => ev.WardId <= 0),
                Burst = stops.Count(st => st.IsBurst),
                AgencyAddress = stops.Count(st => st.IsAtAgency),
                Removed = removed,
                ElapsedMs = stopwatch.ElapsedMilliseconds,
            };

            await AnalyticsLoadRunRecorder.FinishAsync(
                _context, runId, "success", stops.Count, summary.Summary, horizonFrom);

            _logger.LogInformation(
                "AnalyticsStopFactBuilder: nạp điểm dừng xong trong {ElapsedMs}ms — {Summary}",
                summary.ElapsedMs, summary.Summary);
            return summary;
        }
        catch (Exception exception)
        {
            // Without this, entities added by a failing chunk would stay tracked in the same
            // context that then records the failure.
            _context.ChangeTracker.Clear();
            _logger.LogError(exception, "AnalyticsStopFactBuilder: nạp điểm dừng lỗi (LoadRun {LoadRunId})", runId);
            await AnalyticsLoadRunRecorder.FinishAsync(
                _context, runId, "failed",
                0, exception.GetType().Name + ": " + exception.Message, null);
            throw;
        }
    }

    /// <summary>
    /// Reads the merge window from app config with 30 as the fallback value. Any value
    /// ParseGapMinutes rejects is logged and replaced by 30 instead of failing the run.
    /// </summary>
    private async Task<int> ReadGapMinutesAsync()
    {
        const int defaultGapMinutes = 30;
        var raw = await _appConfig.GetConfigValueAsync(
            GapMinutesConfigKey, defaultGapMinutes.ToString(CultureInfo.InvariantCulture));
        var parsedGapMinutes = ParseGapMinutes(raw);
        if (parsedGapMinutes.HasValue) return parsedGapMinutes.Value;

        _logger.LogWarning(
            "AnalyticsStopFactBuilder: AppConfig {Key} = \"{Value}\" không hợp lệ (cần số nguyên {Min}–{Max}) — dùng {Default} phút.",
            GapMinutesConfigKey, raw, MinGapMinutes, MaxGapMinutes, defaultGapMinutes);
        return defaultGapMinutes;
    }

    /// <summary>Parse + giới hạn app-side ([1, 240]).</summary>
    public static int? ParseGapMinutes(string? raw)
        => int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            && parsed is >= MinGapMinutes and <= MaxGapMinutes
            ? parsed
            : null;

    /// <summary>
    /// Sự kiện lấy/giao của các vận đơn có ngày lấy/giao trong khoảng [from, to]:
    /// thời điểm lấy từ OrderTimeTrack, phường/địa chỉ từ OrderAddress (bản ghi Id nhỏ nhất
    /// theo loại địa chỉ); sự kiện không có thời điểm hoặc rơi ngoài khoảng bị bỏ qua.
    /// </summary>
    private async Task<List<AnalyticsStopEvent>> LoadEventsAsync(
        DateOnly from, DateOnly to, StopBuildStats stats, CancellationToken ct)
    {
        // A fact qualifies if either its pickup side or its delivery side has a date in range and
        // a driver code. The other side may be out of range, so each side is filtered again per
        // event below.
        var facts = await _context.AnalyticsShipmentFacts
            .AsNoTracking()
            .Where(f => (f.PickupDate >= from && f.PickupDate <= to && f.PickupUserCode != null)
                     || (f.DeliveryDate >= from && f.DeliveryDate <= to && f.DeliveryUserCode != null))
            .Select(f => new
            {
                f.OrderId,
                f.PickupDate,
                f.PickupUserCode,
                f.SourceAgencyId,
                f.SourceAgencyBasis,
                f.SenderProvinceCode,
                f.SenderWardCode,
                f.SenderLevelType,
                f.DeliveryDate,
                f.DeliveryUserCode,
                f.DestAgencyId,
                f.DestAgencyBasis,
                f.ReceiverProvinceCode,
                f.ReceiverWardCode,
                f.ReceiverLevelType,
                f.PackageCount,
                f.ChargeWeightKg,
            })
            .ToListAsync(ct);

        // Each fact yields at most one pickup and one delivery event, so twice the fact count is
        // an upper bound for the list's capacity.
        var events = new List<AnalyticsStopEvent>(facts.Count * 2);

        foreach (var batch in facts.Chunk(OrderBatchSize))
        {
            ct.ThrowIfCancellationRequested();
            var ids = batch.Select(f => f.OrderId).ToList();

            // Time tracks are matched to orders by their own Id. When an order has no track, track
            // stays null and both of its events are skipped.
            var tracks = await _context.Set<OrderTimeTrack>()
                .AsNoTracking()
                .Where(t => ids.Contains(t.Id))
                .Select(t => new { t.Id, t.PickupTime, t.DeliveryDate })
                .ToDictionaryAsync(t => t.Id, ct);

            var addressRows = await _context.Set<OrderAddress>()
                .AsNoTracking()
                .Where(a => ids.Contains(a.OrderId) && !a.IsDeleted
                         && (a.AddressType == AddressType.Sender || a.AddressType == AddressType.Receiver))
                .Select(a => new { a.Id, a.OrderId, a.AddressType, a.WardId, a.Address1 })
                .ToListAsync(ct);
            // When an order has several live addresses of one type, the row with the smallest Id
            // is used, so the same row is picked on every run.
            var addresses = addressRows
                .GroupBy(a => (a.OrderId, a.AddressType))
                .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Id).First());

            foreach (var f in batch)
            {
                tracks.TryGetValue(f.OrderId, out var track);

                // Pickup events use the tracked pickup time and the sender address, while delivery
                // events use the tracked delivery timestamp and the receiver address. With no
                // address row, the ward is 0 and the address is null.
                if (f.PickupDate >= from && f.PickupDate <= to && f.PickupUserCode != null)
                {
                    addresses.TryGetValue((f.OrderId, AddressType.Sender), out var pickupAddress);
                    AddEvent(track?.PickupTime, "lay", f.PickupUserCode, pickupAddress?.WardId ?? 0, pickupAddress?.Address1,
                        f.SourceAgencyId, f.SourceAgencyBasis, f.SenderProvinceCode, f.SenderWardCode, f.SenderLevelType);
                }

                if (f.DeliveryDate >= from && f.DeliveryDate <= to && f.DeliveryUserCode != null)
                {
                    addresses.TryGetValue((f.OrderId, AddressType.Receiver), out var deliveryAddress);
                    AddEvent(track?.DeliveryDate, "giao", f.DeliveryUserCode, deliveryAddress?.WardId ?? 0, deliveryAddress?.Address1,
                        f.DestAgencyId, f.DestAgencyBasis, f.ReceiverProvinceCode, f.ReceiverWardCode, f.ReceiverLevelType);
                }

                // Local function that captures the current fact, the event list and the range.
                // Both skip cases increment the shared Skipped counter.
                void AddEvent(
                    DateTimeOffset? at, string type, string driver, int wardId, string? address,
                    int agencyId, byte basis, string province, string ward, int levelType)
                {
                    if (!at.HasValue)
                    {
                        stats.Skipped++;
                        return;
                    }

                    // The fact's date alone is not enough: the event's own timestamp must also
                    // fall in the range, so every stop built from these events is dated inside the
                    // range being rewritten.
                    var date = AnalyticsShipmentFactBuilder.VietnamDate(at.Value);
                    if (date < from || date > to)
                    {
                        stats.Skipped++;
                        return;
                    }

                    events.Add(new AnalyticsStopEvent
                    {
                        OrderId = f.OrderId, StopType = type,
                        DriverCode = driver, Time = at.Value, WardId = wardId, Address = NormalizeAddress(address),
                        AgencyId = agencyId, AgencyBasis = basis,
                        ProvinceCode = province, WardCode = ward, LevelType = levelType,
                        PackageCount = f.PackageCount, ChargeWeightKg = f.ChargeWeightKg,
                    });
                }
            }
        }

        return events;
    }

    /// <summary>Tập (phường, địa chỉ chuẩn hóa) của các Agency chưa xóa.</summary>
    private async Task<HashSet<(int WardId, string Address)>> LoadAgencyAddressesAsync(CancellationToken ct)
    {
        // Only live agencies with a positive ward are kept, matching the WardId > 0 test in
        // ToStop. Addresses that normalize to null are dropped, and duplicates collapse in the
        // set.
        var agencyRows = await _context.Set<Agency>().AsNoTracking()
            .Where(a => !a.IsDeleted && a.WardId > 0)
            .Select(a => new { a.WardId, a.Address })
            .ToListAsync(ct);
        var agencyAddresses = new HashSet<(int WardId, string Address)>();
        foreach (var a in agencyRows)
        {
            var normalized = NormalizeAddress(a.Address);
            if (normalized is not null) agencyAddresses.Add((a.WardId, normalized));
        }
        return agencyAddresses;
    }

    /// <summary>
    /// Chuẩn hóa địa chỉ để so khớp: chữ thường, bỏ dấu, chỉ giữ chữ/số, các cụm
    /// cách nhau một khoảng trắng; rỗng ⇒ null.
    /// </summary>
    public static string? NormalizeAddress(string? address)
    {
        if (string.IsNullOrWhiteSpace(address))
        {
            return null;
        }

        // đ is replaced before FormD because it has no canonical decomposition into d plus a mark.
        // FormD then splits the other accented letters so their marks can be dropped; for example,
        // "  Số 12, Đường Lê-Lợi " becomes "so 12 duong le loi".
        var decomposed = address.Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var pendingSpace = false;
        foreach (var ch in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;

            if (char.IsLetterOrDigit(ch))
            {
                // Any run of non-alphanumeric characters becomes one space, and only between two
                // kept characters, so leading and trailing separators never produce a space.
                if (pendingSpace && builder.Length > 0) builder.Append(' ');
                builder.Append(ch);
                pendingSpace = false;
            }
            else
            {
                pendingSpace = true;
            }
        }

        // Input made only of punctuation or marks returns null, the same as blank input.
        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>Gộp sự kiện thành điểm dừng theo (tài xế, ngày), theo thứ tự thời gian.</summary>
    public static List<AnalyticsStopFact> GroupStops(
        IEnumerable<AnalyticsStopEvent> events, int gapMinutes,
        IReadOnlySet<(int WardId, string Address)> agencyAddresses, DateTimeOffset loadedAt)
    {
        var gap = TimeSpan.FromMinutes(gapMinutes);
        var stops = new List<AnalyticsStopFact>();
        // Groups are keyed by driver and the event's calendar date. They are ordered by date, then
        // by driver with ordinal comparison, so the order of stops in the output is deterministic.
        var groups = events
            .GroupBy(e => (e.DriverCode, Date: AnalyticsShipmentFactBuilder.VietnamDate(e.Time)))
            .OrderBy(g => g.Key.Date)
            .ThenBy(g => g.Key.DriverCode, StringComparer.Ordinal);

        foreach (var group in groups)
        {
            // Ties on time are broken by order id and then stop type, so events with equal
            // timestamps always sort the same way.
            var ordered = group
                .OrderBy(e => e.Time)
                .ThenBy(e => e.OrderId)
                .ThenBy(e => e.StopType, StringComparer.Ordinal)
                .ToList();
            var current = new List<AnalyticsStopEvent>();
            // Reset for each driver-day, so the first stop of a day is never a burst.
            AnalyticsStopEvent? previousStopLast = null;
            foreach (var ev in ordered)
            {
                // Each event is compared with the last event of the current stop, not its first,
                // so a stop can chain past the gap. With 30 minutes, events at 10:00, 10:25 and
                // 10:50 at one address form a single 50-minute stop.
                if (current.Count > 0 && !SameStop(current[current.Count - 1], ev, gap))
                {
                    stops.Add(ToStop(current, previousStopLast, gapMinutes, agencyAddresses, loadedAt));
                    previousStopLast = current[current.Count - 1];
                    current = new List<AnalyticsStopEvent>();
                }
                current.Add(ev);
            }

            if (current.Count > 0)
            {
                stops.Add(ToStop(current, previousStopLast, gapMinutes, agencyAddresses, loadedAt));
            }
        }

        return stops;
    }

    /// <summary>
    /// If either event has no normalized address they never merge, so each such event becomes a
    /// stop of its own. Time order keeps the difference non-negative.
    /// </summary>
    private static bool SameStop(AnalyticsStopEvent previous, AnalyticsStopEvent next, TimeSpan gap)
        => string.Equals(previous.StopType, next.StopType, StringComparison.Ordinal)
           && SameWard(previous, next)
           && previous.Address != null
           && string.Equals(previous.Address, next.Address, StringComparison.Ordinal)
           && next.Time - previous.Time <= gap;

    /// <summary>
    /// Both ward ids must be positive, and either the ids match or the events carry different
    /// positive level types with the same non-null province code. An event with no address row
    /// (ward 0) never matches.
    /// </summary>
    private static bool SameWard(AnalyticsStopEvent a, AnalyticsStopEvent b)
        => a.WardId > 0 && b.WardId > 0
           && (a.WardId == b.WardId
               || (a.LevelType > 0 && b.LevelType > 0 && a.LevelType != b.LevelType
                   && a.ProvinceCode != null
                   && string.Equals(a.ProvinceCode, b.ProvinceCode, StringComparison.Ordinal)));

    /// <summary>
    /// Stricter than the negation of SameWard: it needs the same level type and distinct positive
    /// ids, so events with differing level types never trigger a burst.
    /// </summary>
    private static bool DifferentWard(AnalyticsStopEvent a, AnalyticsStopEvent b)
        => a.WardId > 0 && b.WardId > 0 && a.LevelType == b.LevelType && a.WardId != b.WardId;

    private static AnalyticsStopFact ToStop(
        List<AnalyticsStopEvent> events, AnalyticsStopEvent? previousStopLast, int gapMinutes,
        IReadOnlySet<(int WardId, string Address)> agencyAddresses, DateTimeOffset loadedAt)
    {
        // Descriptive columns come from the first event. Every event in a stop shares its address
        // because SameStop requires it, but ward, level and agency fields may differ inside the
        // stop.
        var first = events[0];
        // ShipmentCount counts distinct orders, while package and weight totals add up every
        // event. IsBurst requires less than 60 seconds from the previous stop's last event to this
        // stop's first event: 40 seconds into another ward of the same level is a burst, 60
        // seconds is not. GapMinutes fits a short because ReadGapMinutesAsync keeps it at most
        // 240.
        return new AnalyticsStopFact
        {
            StopDate = AnalyticsShipmentFactBuilder.VietnamDate(first.Time),
            StopType = first.StopType,
            DriverCode = first.DriverCode,
            AgencyId = first.AgencyId,
            AgencyBasis = first.AgencyBasis,
            ProvinceCode = first.ProvinceCode,
            WardCode = first.WardCode,
            LevelType = first.LevelType,
            ShipmentCount = events.Select(e => e.OrderId).Distinct().Count(),
            PackageCount = events.Sum(e => e.PackageCount),
            WeightKg = events.Sum(e => e.ChargeWeightKg),
            MaxChargeWeightKg = events.Max(e => e.ChargeWeightKg),
            IsAtAgency = first.WardId > 0 && first.Address != null
                         && agencyAddresses.Contains((first.WardId, first.Address)),
            IsBurst = previousStopLast != null
                      && first.Time - previousStopLast.Time < TimeSpan.FromSeconds(BurstSeconds)
                      && DifferentWard(first, previousStopLast),
            GapMinutes = (short)gapMinutes,
            Definition = "DD-1",
            LoadedAt = loadedAt,
        };
    }

    /// <summary>
    /// A reference-type counter, so LoadEventsAsync, an async method that cannot take a ref
    /// parameter, can report skipped events back to RunAsync.
    /// </summary>
    private sealed class StopBuildStats
    {
        public int Skipped;
    }
}
