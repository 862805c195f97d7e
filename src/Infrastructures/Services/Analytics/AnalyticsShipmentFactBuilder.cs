/*
 * Rebuilds analytics shipment fact rows from order data, with one fact per non-deleted order,
 * working through order ids in batches. RunAsync first chooses which orders to reload: an explicit
 * id list, a rebuild window, or an incremental window built from recent creation, recent changes
 * and the last successful run. It then loads shared reference data once, and for each batch
 * BuildBatchAsync reads the orders and their related rows and turns each order into a fact. The
 * batch's old facts are deleted and the new ones inserted in one transaction. Staff and customer
 * ids become hashed codes, dates are bucketed in Vietnam time, places are mapped to the two-level
 * province set, and fees are split into amounts before VAT.
 */
using OrderActionType = Lada.Framework.Data.Enums.TrackActionType;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Lada.Framework.Data.Domains.Analytics;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services.Fees;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>
/// One LadaDbContext serves the whole run, and its change tracker is cleared after each batch and
/// on failure, so tracked facts do not pile up across batches.
/// </summary>
public sealed class AnalyticsShipmentFactBuilder(
    LadaDbContext context,
    IAnalyticsCodeHasher hasher,
    ILogger<AnalyticsShipmentFactBuilder> logger) : IAnalyticsShipmentFactBuilder
{
    // Kích cỡ lô nạp fact vận đơn (số vận đơn mỗi lô)
    public const int BatchSize = 1000;
    // Cửa sổ lùi khi đồng bộ tăng dần — đơn tạo gần đây luôn được nạp lại:
    // COD có thể chốt sau khi đã ký nhận, không được để fact của đơn đã ký nhận đứng vĩnh viễn ở COD=0.
    public const int RecentCreatedDays = 35;
    // Đơn cũ hơn chỉ được nạp lại nếu có thay đổi trong cửa sổ này (hoặc từ lần nạp thành công trước, lùi 1 ngày).
    public const int ChangeWindowDays = 3;
    // Nạp lại toàn bộ: đơn tạo, lấy hoặc giao trong số ngày này (theo giờ VN).
    public const int RebuildDays = 400;
    /// <summary>
    /// A rate derived from the order above this is treated as implausible, and the configured rate
    /// is used instead. For example, VatFee 30 over a pre-tax total of 100 gives 0.3, which exceeds
    /// 0.2, so the configured rate applies.
    /// </summary>
    public static readonly decimal MaxOrderVatRate = 0.2m;
    // Múi giờ phòng báo cáo — mọi chiều ngày trên fact tính theo giờ VN.
    public static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);

    /// <summary>
    /// Shifts the instant to UTC+7 before taking its calendar date, so 18:00 UTC falls on the next
    /// Vietnam day.
    /// </summary>
    public static DateOnly VietnamDate(DateTimeOffset value)
        => DateOnly.FromDateTime(value.ToOffset(VietnamOffset).DateTime);

    /// <summary>
    /// Runs a rebuild or incremental load; the result echoes the mode.
    /// </summary>
    public async Task<AnalyticsShipmentLoadResult> BuildAsync(AnalyticsShipmentLoadMode mode, CancellationToken cancellationToken = default)
        => await RunAsync(mode, null, cancellationToken);

    /// <summary>
    /// Reloads only the given orders; ids of missing or soft-deleted orders have their facts
    /// removed, and the result's Mode is null.
    /// </summary>
    public async Task<AnalyticsShipmentLoadResult> BuildOrdersAsync(IReadOnlyCollection<int> orderIds, CancellationToken cancellationToken = default)
        => await RunAsync(null, orderIds, cancellationToken);

    private async Task<AnalyticsShipmentLoadResult> RunAsync(AnalyticsShipmentLoadMode? mode, IReadOnlyCollection<int>? explicitIds, CancellationToken ct)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The run row is started first so its id can be left out of the last-success lookup and
        // marked failed in the catch.
        var runId = await AnalyticsLoadRunRecorder.StartAsync(context, "shipments", ct);
        // Cut-off for the rebuild cleanup: facts written in this run get a LoadedAt taken later,
        // so only leftovers from earlier runs fall before it.
        var runStartedAt = DateTimeOffset.Now;
        var stats = new LoadStats();

        try
        {
            // 1. Xác định đơn cần nạp lại
            List<int> ids;
            var deletedIds = new List<int>();
            // Set only for a rebuild, and passed on to FinishAsync.
            DateOnly? factsFrom = null;
            if (explicitIds != null)
            {
                // Duplicates are dropped, and any id that is not a live order goes to deletedIds.
                // For example, [5, 5, 7] with 7 soft-deleted gives ids [5] and deletedIds [7].
                var distinct = explicitIds.Distinct().ToList();
                var existing = await context.Set<Order>().AsNoTracking()
                    .Where(o => distinct.Contains(o.Id) && !o.IsDeleted)
                    .Select(o => o.Id)
                    .ToListAsync(ct);
                ids = existing;
                deletedIds = distinct.Except(existing).ToList();
            }
            else if (mode == AnalyticsShipmentLoadMode.Rebuild)
            {
                // Vietnam midnight RebuildDays days before today, kept at the +7 offset so the
                // comparisons below use the same boundary.
                var since = new DateTimeOffset(
                    DateTimeOffset.Now.ToOffset(VietnamOffset).Date.AddDays(-RebuildDays),
                    VietnamOffset);
                factsFrom = DateOnly.FromDateTime(since.DateTime);
                // An order qualifies if it was created, picked up or delivered on or after that
                // midnight.
                ids = await context.Set<Order>().AsNoTracking()
                    .Where(o => !o.IsDeleted && (o.CreatedTime >= since
                        || o.OrderTimeTrack.PickupTime >= since
                        || o.OrderTimeTrack.DeliveryDate >= since))
                    .Select(o => o.Id)
                    .ToListAsync(ct);
                // A rebuild needs no deleted list, because the LoadedAt cleanup after the loop
                // removes every fact that was not rewritten.
                deletedIds = [];
            }
            else
            {
                // Uses the current instant minus 35 days, not a Vietnam midnight.
                var createdSince = DateTimeOffset.Now.AddDays(-RecentCreatedDays);
                // Start time of the latest successful shipments run other than this one, or null
                // when there is none.
                var successAt = await context.AnalyticsLoadRuns.AsNoTracking()
                    .Where(r => r.Topic == "shipments"
                        && r.Status == "success"
                        && r.Id != runId)
                    .MaxAsync(r => (DateTimeOffset?)r.StartedAt, ct);
                var changedSince = DateTimeOffset.Now.AddDays(-ChangeWindowDays);
                // Takes the earlier of three days ago and the last success minus one day. If the
                // last success was ten days ago, changedSince becomes eleven days ago; if it was
                // an hour ago, it stays three days ago.
                if (successAt.HasValue && successAt.Value.AddDays(-1) < changedSince)
                    changedSince = successAt.Value.AddDays(-1);
                // Deleted orders are included here so their facts can be removed below.
                var orderChanges = await context.Set<Order>().AsNoTracking()
                    .Where(o => o.CreatedTime >= createdSince || changedSince <= o.UpdatedTime
                        || changedSince <= o.OrderFin.UpdatedTime
                        || changedSince <= o.OrderOps.UpdatedTime
                        || changedSince <= o.OrderTimeTrack.UpdatedTime
                        || changedSince <= o.OrderTimeTrack.PickupTime
                        || changedSince <= o.OrderTimeTrack.DeliveryDate)
                    .Select(o => new { o.Id, o.IsDeleted })
                    .ToListAsync(ct);
                ids = orderChanges.Where(c => !c.IsDeleted).Select(c => c.Id).ToList();
                deletedIds = orderChanges.Where(c => c.IsDeleted).Select(c => c.Id).ToList();
            }
            // Sorting gives each run a deterministic batch order by ascending id.
            ids.Sort();

            // 2. Tham chiếu dùng chung cả mẻ
            var reference = await LoadReferenceAsync(ct);

            var batches = 0;
            var loaded = 0;
            // For example, 2,500 ids make batches of 1000, 1000 and 500, each committed in its own
            // transaction.
            for (var start = 0; start < ids.Count; start += BatchSize)
            {
                // Cancellation is checked only between batches; batches already committed stay,
                // and the catch marks the run failed.
                ct.ThrowIfCancellationRequested();
                var batchIds = ids.GetRange(start, Math.Min(BatchSize, ids.Count - start));

                // May return fewer facts than batch ids, when an order was deleted since selection
                // or has no CreatedTime. The delete below still covers every batch id, so those
                // orders lose their old fact.
                var facts = await BuildBatchAsync(batchIds, reference, stats, ct);

                // Thay fact của cả bó trong một giao dịch
                await using (var xact = await context.Database.BeginTransactionAsync(ct))
                {
                    // ExecuteDeleteAsync runs at once in the database inside the transaction. If
                    // saving fails, disposing the uncommitted transaction rolls back and the old
                    // facts remain.
                    await context.AnalyticsShipmentFacts.Where(f => batchIds.Contains(f.OrderId)).ExecuteDeleteAsync(ct);
                    context.AnalyticsShipmentFacts.AddRange(facts);
                    await context.SaveChangesAsync(ct);
                    await xact.CommitAsync(ct);
                }
                // Drops the just-saved facts from tracking so memory does not grow batch by batch.
                context.ChangeTracker.Clear();

                loaded += facts.Count;
                batches++;
            }

            var removed = 0;
            // Facts of deleted orders are removed outside any batch transaction.
            if (deletedIds.Count > 0)
                removed += await context.AnalyticsShipmentFacts.Where(f => deletedIds.Contains(f.OrderId)).ExecuteDeleteAsync(ct);

            // Nạp lại toàn bộ: fact không được nạp lại trong đợt này bị dọn, biên theo thời điểm bắt đầu đợt nạp.
            if (explicitIds is null && mode == AnalyticsShipmentLoadMode.Rebuild)
                removed += await context.AnalyticsShipmentFacts.Where(f => f.LoadedAt < runStartedAt).ExecuteDeleteAsync(ct);

            // Mode is null when explicit ids drove the run.
            var result = new AnalyticsShipmentLoadResult
            {
                LoadRunId = runId,
                Mode = explicitIds != null ? null : mode,
                Loaded = loaded,
                Removed = removed,
                Batches = batches,
                SkippedNoCreatedTime = stats.SkippedNoCreatedTime,
                VatFallback = stats.VatFallback,
                SourceFromActor = stats.SourceFromActor,
                DestFromActor = stats.DestFromActor,
                UnmappedProvinces = stats.UnmappedProvinces,
                ElapsedMs = stopwatch.ElapsedMilliseconds
            };

            // Records success with the loaded count, the summary, and the rebuild start date when
            // there is one.
            await AnalyticsLoadRunRecorder.FinishAsync(context, runId, "success", loaded, result.Summary, factsFrom);
            logger.LogInformation("AnalyticsShipmentFactBuilder: nạp fact vận đơn xong trong {ElapsedMs}ms — {Summary}", result.ElapsedMs, result.Summary);
            if (stats.UnmappedProvinces > 0)
                logger.LogWarning("AnalyticsShipmentFactBuilder: {Count} địa chỉ trỏ tỉnh 3 cấp không quy được về bộ mới — thiếu dòng analytics.ProvinceCodeMap?", stats.UnmappedProvinces);
            return result;
        }
        catch (Exception ex)
        {
            // Facts added in a failed batch must not stay tracked in the shared context while the
            // failure is recorded.
            context.ChangeTracker.Clear();
            logger.LogError(ex, "AnalyticsShipmentFactBuilder: nạp fact vận đơn lỗi (LoadRun {LoadRunId})", runId);
            await AnalyticsLoadRunRecorder.FinishAsync(context, runId, "failed", 0, $"{ex.GetType().Name}: {ex.Message}", null);
            // Rethrows with the original stack after the failed run has been recorded.
            throw;
        }
    }

    /// <summary>
    /// Mutable counters shared by all batches of one run, then copied into the result.
    /// </summary>
    private sealed class LoadStats
    {
        public int SkippedNoCreatedTime;
        public int VatFallback;
        public int SourceFromActor;
        public int DestFromActor;
        public int UnmappedProvinces;
    }

    private async Task<ReferenceData> LoadReferenceAsync(CancellationToken ct)
    {
        // Loads every location, deleted ones included, keyed by id.
        var locations = await context.Set<Location>().AsNoTracking()
            .Select(l => new { l.Id, l.Code, l.Level, l.LevelType, l.Surcharge, l.IsDeleted })
            .ToListAsync(ct);
        // Codes are normalized with the location's level, so they compare with the normalized
        // province map below.
        var locationMap = locations.ToDictionary(
            l => l.Id,
            l => new LocationInfo(AnalyticsAdminCodes.Normalize(l.Code, l.Level), l.Level, l.LevelType, l.Surcharge));

        // Tỉnh (cấp 1) thuộc bộ 2 cấp mới — tỉnh 3 cấp cũ được quy về bộ này qua ProvinceCodeMap
        var twoLevelProvinces = locationMap.Values
            .Where(l => l.Level == 1 && l.LevelType == LocationLevelType.TwoLevel && l.Code != null)
            .Select(l => l.Code!);
        // Ordinal set of normalized two-level province codes; a three-level code already in it is
        // left unmapped.
        var newProvinceCodes = twoLevelProvinces.ToHashSet(StringComparer.Ordinal);

        // Keys and values are normalized as level 1. Two rows whose old codes normalize to the
        // same key make ToDictionaryAsync throw, which fails the run.
        var provinceMap = await context.AnalyticsProvinceCodeMaps.AsNoTracking()
            .ToDictionaryAsync(
                m => AnalyticsAdminCodes.Normalize(m.OldCode, 1)!,
                m => AnalyticsAdminCodes.Normalize(m.NewCode, 1)!, ct);

        // Bảng thuế suất VatRate theo khoảng hiệu lực.
        var vatRates = await context.Set<FeeConfig>().AsNoTracking()
            .Where(f => !f.IsDeleted && f.Code == "VatRate")
            .Select(f => new VatRateRow(f.Id, f.Value, f.EffectiveFrom, f.EffectiveTo))
            .ToListAsync(ct);
        // Used when no configured row covers an order's creation time.
        var defaultVat = FeeConfigProvider.DefaultValues["VatRate"];

        return new ReferenceData
        {
            Locations = locationMap,
            NewProvinceCodes = newProvinceCodes,
            ProvinceMap = provinceMap,
            VatRates = vatRates,
            DefaultVatRate = defaultVat
        };
    }

    /// <summary>
    /// One query per related set for the whole batch, joined in memory through lookups and
    /// dictionaries rather than per-order queries.
    /// </summary>
    private async Task<List<AnalyticsShipmentFact>> BuildBatchAsync(List<int> batchIds, ReferenceData reference, LoadStats stats, CancellationToken ct)
    {
        // Soft deletion is checked again, since an order can be deleted after the ids were chosen.
        var orders = await context.Set<Order>().AsNoTracking()
            .Where(o => batchIds.Contains(o.Id) && !o.IsDeleted)
            .Select(o => new OrderRow
            {
                Id = o.Id,
                CreatedTime = o.CreatedTime,
                CustomerId = o.CustomerId,
                SaleId = o.SaleId,
                SaleAgencyId = o.SaleAgencyId,
                GoodsCategoryId = o.GoodsCategoryId,
                Fin = o.OrderFin,
                Status = o.OrderOps.Status,
                PickedupById = o.OrderOps.PickedupById,
                DeliveredById = o.OrderOps.DeliveredById,
                AgencyPickedupId = o.OrderOps.AgencyPickedupId,
                AgencyDeliveredId = o.OrderOps.AgencyDeliveredId,
                ExpectAgencyPickupId = o.OrderOps.ExpectAgencyPickupId,
                ExpectAgencyDeliveryId = o.OrderOps.ExpectAgencyDeliveryId,
                PickupTime = o.OrderTimeTrack.PickupTime,
                DeliveryDate = o.OrderTimeTrack.DeliveryDate,
                UseCustomPriceList = o.Customer.UseCustomPriceList
            })
            .ToListAsync(ct);

        var packageRows = await context.Set<OrderPackage>().AsNoTracking()
            .Where(p => batchIds.Contains(p.OrderId) && !p.IsDeleted)
            .Select(p => new { p.Id, p.OrderId, p.Weight, p.Quantity, p.SubTotalWeight, p.GoodsCategoryId })
            .ToListAsync(ct);
        // An order with no packages gets an empty sequence, so its counts and weights come out as
        // zero.
        var packagesByOrder = packageRows.ToLookup(p => p.OrderId);

        var addresses = await context.Set<OrderAddress>().AsNoTracking()
            .Where(a => batchIds.Contains(a.OrderId) && !a.IsDeleted && (a.AddressType == AddressType.Sender || a.AddressType == AddressType.Receiver))
            .Select(a => new { a.Id, a.OrderId, a.AddressType, a.CityId, a.WardId })
            .ToListAsync(ct);
        // When an order has several sender or receiver addresses, the one with the lowest Id wins.
        var addressByOrderType = addresses
            .GroupBy(a => (a.OrderId, a.AddressType))
            .ToDictionary(g => g.Key, g => g.OrderBy(a => a.Id).First());

        // Thao tác đầu tiên của từng đơn quyết định kênh bán (xem ActionSource)
        var tracks = await context.Set<OrderTrack>().AsNoTracking()
            .Where(t => batchIds.Contains(t.OrderId) && !t.IsDeleted && t.TrackActionType == OrderActionType.UpdateStatus)
            .Select(t => new { t.OrderId, t.CreatedTime, t.ActionSource })
            .ToListAsync(ct);
        var sourceByOrder = tracks
            .GroupBy(t => t.OrderId)
            .ToDictionary(g => g.Key, g => g.OrderBy(t => t.CreatedTime).First().ActionSource);

        // Người lấy/giao hàng → chi nhánh của người đó
        var actorIds = orders.SelectMany(o => new[] { o.PickedupById ?? 0, o.DeliveredById ?? 0 })
            .Where(id => id > 0).Distinct().ToList();
        // A user without an agency maps to 0, which ResolveAgency treats as no agency.
        var actorAgencies = await context.Users.AsNoTracking()
            .Where(u => actorIds.Contains(u.Id))
            .Select(u => new { u.Id, u.AgencyId })
            .ToDictionaryAsync(u => u.Id, u => u.AgencyId ?? 0, ct);

        // Phí
        var feeLines = await context.Set<OrderFeeLine>().AsNoTracking()
            .Where(l => batchIds.Contains(l.OrderFinId) && !l.IsDeleted)
            .Select(l => new { l.OrderFinId, l.FeeType, l.Amount, l.IsSkipped, l.IsInformational })
            .ToListAsync(ct);
        var feesByOrder = feeLines.ToLookup(l => l.OrderFinId);

        // One timestamp for the whole batch's LoadedAt.
        var now = DateTimeOffset.Now;
        var facts = new List<AnalyticsShipmentFact>(orders.Count);

        foreach (var o in orders)
        {
            // Skipped orders are counted; their old fact was already targeted by the batch delete,
            // so they end with no fact.
            if (o.CreatedTime is null)
            {
                stats.SkippedNoCreatedTime++;
                continue;
            }

            // Missing status becomes Pending. Non-positive sale, customer or actor ids give null
            // codes instead of hashes. Customers with a custom price list get the first type
            // label.
            var fact = new AnalyticsShipmentFact
            {
                OrderId = o.Id,
                CreatedDate = DateOnly.FromDateTime(o.CreatedTime.Value.ToOffset(VietnamOffset).DateTime),
                PickupDate = o.PickupTime is { } pickup ? DateOnly.FromDateTime(pickup.ToOffset(VietnamOffset).DateTime) : null,
                DeliveryDate = o.DeliveryDate is { } delivery ? DateOnly.FromDateTime(delivery.ToOffset(VietnamOffset).DateTime) : null,
                Status = o.Status ?? OrderStatus.Pending,
                SaleAgencyId = o.SaleAgencyId,
                SaleUserCode = o.SaleId > 0 ? hasher.Hash(AnalyticsCodeKind.Staff, o.SaleId) : null,
                CustomerCode = o.CustomerId > 0 ? hasher.Hash(AnalyticsCodeKind.Customer, o.CustomerId) : null,
                PickupUserCode = o.PickedupById is > 0 ? hasher.Hash(AnalyticsCodeKind.Staff, o.PickedupById.Value) : null,
                DeliveryUserCode = o.DeliveredById is > 0 ? hasher.Hash(AnalyticsCodeKind.Staff, o.DeliveredById.Value) : null,
                CustomerType = o.UseCustomPriceList == true ? "hop_dong" : "le",
                SalesChannel = sourceByOrder.TryGetValue(o.Id, out var src) ? SalesChannelOf(src) : "khong_ro",
                LoadedAt = now
            };

            // Each flag follows from the final status alone.
            fact.IsDelivered = fact.Status == OrderStatus.Delivered;
            fact.IsReturned = fact.Status == OrderStatus.ReturnedToSender;
            fact.IsCancelled = fact.Status == OrderStatus.Canceled;

            (fact.SourceAgencyId, fact.SourceAgencyBasis) = ResolveAgency(o.AgencyPickedupId, o.PickedupById, o.ExpectAgencyPickupId, actorAgencies);
            (fact.DestAgencyId, fact.DestAgencyBasis) = ResolveAgency(o.AgencyDeliveredId, o.DeliveredById, o.ExpectAgencyDeliveryId, actorAgencies);
            // Counts facts whose agency came from the acting user's agency.
            if (fact.SourceAgencyBasis == 2) stats.SourceFromActor++;
            if (fact.DestAgencyBasis == 2) stats.DestFromActor++;

            // With no sender or receiver address, that side's place fields keep their defaults.
            if (addressByOrderType.TryGetValue((o.Id, AddressType.Sender), out var sender))
                (fact.SenderProvinceCode, fact.SenderWardCode, fact.SenderLevelType, fact.SenderIsRemote) = ResolvePlace(sender.CityId, sender.WardId, reference, stats);
            if (addressByOrderType.TryGetValue((o.Id, AddressType.Receiver), out var receiver))
                (fact.ReceiverProvinceCode, fact.ReceiverWardCode, fact.ReceiverLevelType, fact.ReceiverIsRemote) = ResolvePlace(receiver.CityId, receiver.WardId, reference, stats);
            // Null unless both province codes are known. Comparison is after three-level codes are
            // mapped, so an old code and its new code count as the same province.
            fact.IsIntraProvince = fact.SenderProvinceCode is null || fact.ReceiverProvinceCode is null
                ? null
                : fact.SenderProvinceCode == fact.ReceiverProvinceCode;

            // Quantity is summed for the count. Weight × Quantity is summed and divided by 1000
            // with three decimals: Weight 1500 and Quantity 2 give 3.000. The long cast keeps the
            // product from overflowing int.
            var packages = packagesByOrder[o.Id].ToList();
            fact.PackageCount = packages.Sum(p => p.Quantity);
            fact.ActualWeightKg = decimal.Round(packages.Sum(p => (long)p.Weight * p.Quantity) / 1000m, 3);
            // SubTotalWeight is summed without multiplying by Quantity.
            fact.ChargeWeightKg = decimal.Round(packages.Sum(p => (long)p.SubTotalWeight) / 1000m, 3);
            var withCategory = packages.Where(p => p.GoodsCategoryId != null).ToList();
            // True only when packages carry more than one distinct category; packages without a
            // category are ignored.
            fact.IsMultiGoods = withCategory.Select(p => p.GoodsCategoryId).Distinct().Count() > 1;
            // Main category is the package with the highest SubTotalWeight, then the highest
            // Weight × Quantity, then the lowest Id. It falls back to the order's category when no
            // package has one.
            fact.GoodsCategoryId = withCategory
                .OrderByDescending(p => p.SubTotalWeight).ThenByDescending(p => (long)p.Weight * p.Quantity).ThenBy(p => p.Id)
                .Select(p => p.GoodsCategoryId)
                .FirstOrDefault() ?? o.GoodsCategoryId;

            // An order without financials is priced from an empty OrderFin.
            ApplyMoney(fact, o.Fin ?? new OrderFin(), o.CreatedTime.Value,
                feesByOrder[o.Id].Select(l => (l.FeeType, l.Amount, l.IsSkipped, l.IsInformational)).ToList(), reference, stats);

            facts.Add(fact);
        }

        return facts;
    }

    /// <summary>
    /// Any source not listed falls to the same label used for orders without a status track.
    /// </summary>
    public static string SalesChannelOf(ActionSource source) => source switch
    {
        ActionSource.FrontOfficeScm or ActionSource.BackOfficeStaffWeb => "buu_cuc",
        ActionSource.FrontOfficeShipper => "app_khach",
        ActionSource.FrontOfficeCustomer => "web_khach",
        _ => "khong_ro"
    };

    // Cơ sở xác định chi nhánh: 1 = ghi trên đơn, 2 = chi nhánh người thao tác, 3 = dự kiến, 0 = không rõ.
    private static (int AgencyId, byte Basis) ResolveAgency(int? onOrder, int? actorId, int? planned, IReadOnlyDictionary<int, int> actorAgencies)
    {
        if (onOrder is > 0) return (onOrder.Value, 1);
        if (actorId is > 0 && actorAgencies.TryGetValue(actorId.Value, out var fromUser) && fromUser > 0)
            return (fromUser, 2);
        if (planned is > 0) return (planned.Value, 3);
        return (0, 0);
    }

    /// <summary>
    /// Code holds the normalized code, so it matches province map keys and the two-level set.
    /// </summary>
    private sealed record LocationInfo(string? Code, byte Level, LocationLevelType LevelType, decimal Surcharge);

    /// <summary>
    /// The city supplies the province and the ward supplies the ward code and the remote flag;
    /// either id may be absent from the reference.
    /// </summary>
    private static (string? ProvinceCode, string? WardCode, int LevelType, bool IsRemote) ResolvePlace(int cityId, int wardId, ReferenceData reference, LoadStats stats)
    {
        reference.Locations.TryGetValue(cityId, out var city);
        reference.Locations.TryGetValue(wardId, out var ward);

        // Level type comes from the city, or from the ward when the city is unknown.
        var levelType = city?.LevelType ?? ward?.LevelType;
        var provinceCode = city?.Code;
        // Only three-level codes outside the two-level set are remapped. One with no map row is
        // counted and kept as its old code.
        if (provinceCode != null && levelType == LocationLevelType.ThreeLevel && !reference.NewProvinceCodes.Contains(provinceCode))
        {
            if (reference.ProvinceMap.TryGetValue(provinceCode, out var newCode))
                provinceCode = newCode;
            else
                stats.UnmappedProvinces++;
        }

        // Phường/xã là cấp 3
        string? wardCode = null;
        // A ward code is kept only for a level-3 ward of the same level type as the place, so
        // codes from mixed sets are dropped.
        if (ward is { Level: 3, LevelType: var lt } && lt == levelType)
            wardCode = ward.Code;

        // Level type is 0 when neither location is known; the place counts as remote when its ward
        // carries a positive surcharge.
        return (provinceCode, wardCode, levelType.HasValue ? (int)levelType.Value : 0, (ward?.Surcharge ?? 0) > 0);
    }

    /// <summary>
    /// Tách VAT ra khỏi từng phí và chốt cước thực thu trước thuế — xem
    /// <see cref="AnalyticsShipmentFact.ActualFreightExVat"/>. Thuế suất lấy từ đơn (VatFee / tổng trước thuế)
    /// khi VatFee &gt; 0 và không vượt 20%; ngược lại dùng thuế suất cấu hình.
    /// </summary>
    public static void ApplyMoney(AnalyticsShipmentFact fact, OrderFin fin, IReadOnlyList<(FeeLineType FeeType, decimal Amount, bool IsSkipped, bool IsInformational)> feeLines, decimal configuredVatRate)
    {
        var after = fin.TotalFeeAfterVat;
        var before = fin.TotalFeeBeforeVat;
        // Both conditions being positive guarantee a nonzero divisor.
        var fromOrder = fin.VatFee > 0 && before > 0 && fin.VatFee / before <= MaxOrderVatRate;
        var rate = fromOrder ? fin.VatFee / before : configuredVatRate;
        fact.VatRate = decimal.Round(rate, 6);
        fact.VatFromOrder = fromOrder;

        // From the order, each fee is scaled by before/after; otherwise it is divided by 1 + rate,
        // rounding half away from zero. Before 100000, after 110000 and Fee 55000 give 50000. With
        // a configured 0.08, Fee 54000 gives 54000 / 1.08 = 50000.
        static long Ex(decimal amount, bool fromOrder, decimal before, decimal after, decimal rate)
            => (long)decimal.Round(fromOrder ? amount * before / after : amount / (1m + rate), 0, MidpointRounding.AwayFromZero);

        fact.RouteFeeExVat = Ex(fin.Fee, fromOrder, before, after, rate);
        fact.GoodsAttributeFeeExVat = Ex(fin.GoodsAttributeFee, fromOrder, before, after, rate);
        fact.PickupSubFeeExVat = Ex(fin.PickupSubFee, fromOrder, before, after, rate);
        fact.DeliverySubFeeExVat = Ex(fin.DeliverySubFee, fromOrder, before, after, rate);
        fact.DiscountExVat = Ex(fin.Discount, fromOrder, before, after, rate);
        fact.CodFeeExVat = Ex(fin.CodFee, fromOrder, before, after, rate);
        fact.InsuranceFeeExVat = Ex(fin.InsuranceFee, fromOrder, before, after, rate);
        fact.ReturnFeeExVat = Ex(fin.ReturnFee, fromOrder, before, after, rate);
        // From the order, total freight is the pre-tax total itself rather than a scaled after-tax
        // total.
        var freight = fromOrder
            ? (long)decimal.Round(before, 0, MidpointRounding.AwayFromZero)
            : Ex(after, fromOrder, before, after, rate);
        // Freight excludes the COD, insurance and return fees. For example, 100 − 5 − 3 − 0 gives
        // 92, and a DiscountExVat of 8 makes the list freight 100.
        fact.ActualFreightExVat = freight - fact.CodFeeExVat - fact.InsuranceFeeExVat - fact.ReturnFeeExVat;
        fact.ListFreightExVat = fact.ActualFreightExVat + fact.DiscountExVat;
        // The band is taken from raw amounts, not amounts before VAT, with the base summing route,
        // goods-attribute, pickup and delivery fees.
        fact.DiscountBand = AnalyticsDiscountBands.Of(fin.Discount, fin.Fee + fin.GoodsAttributeFee + fin.PickupSubFee + fin.DeliverySubFee);
        // COD collected is not a fee, so it is rounded but not reduced by VAT.
        fact.CodAmount = (long)decimal.Round(fin.CollectAmount, 0, MidpointRounding.AwayFromZero);
        fact.HasFeeLines = feeLines.Count > 0;
        // Null when the order has no fee lines at all, as distinct from zero. Otherwise only
        // Surcharge and SurchargeWard lines that are neither skipped nor informational are summed,
        // then taken before VAT.
        fact.RemoteSurchargeExVat = !fact.HasFeeLines
            ? null
            : Ex(feeLines.Where(l => l is { FeeType: FeeLineType.Surcharge or FeeLineType.SurchargeWard, IsSkipped: false, IsInformational: false }).Sum(l => l.Amount),
                fromOrder, before, after, rate);
    }

    /// <summary>
    /// Áp tiền đơn với thuế suất cấu hình hiệu lực tại ngày tạo đơn; đếm các đơn phải dùng thuế suất cấu hình.
    /// </summary>
    private static void ApplyMoney(AnalyticsShipmentFact fact, OrderFin fin, DateTimeOffset createdTime, IReadOnlyList<(FeeLineType FeeType, decimal Amount, bool IsSkipped, bool IsInformational)> feeLines, ReferenceData reference, LoadStats stats)
    {
        // Computed for every order even when the order's own rate is used.
        var configuredVat = ConfiguredVatRate(reference, createdTime);
        ApplyMoney(fact, fin, feeLines, configuredVat);

        // Counts orders priced with the configured rate.
        if (!fact.VatFromOrder)
            stats.VatFallback++;
    }

    private static decimal ConfiguredVatRate(ReferenceData reference, DateTimeOffset createdTime)
    {
        // Vietnam wall-clock time, compared with the rows' offset-free bounds, both inclusive.
        var picturedAt = createdTime.ToOffset(VietnamOffset).DateTime;
        // The latest From wins, with a missing From treated as earliest; ties go to the higher Id.
        // So a row with no From at 0.1 and a later-starting row at 0.08, both covering, give 0.08.
        var row = reference.VatRates
            .Where(r => (r.From == null || r.From <= picturedAt) && (r.To == null || r.To >= picturedAt))
            .OrderByDescending(r => r.From ?? DateTime.MinValue)
            .ThenByDescending(r => r.Id)
            .FirstOrDefault();
        // With no covering row, the default VatRate applies.
        return row?.Value ?? reference.DefaultVatRate;
    }

    private sealed record VatRateRow(int Id, decimal Value, DateTime? From, DateTime? To);

    /// <summary>
    /// Built once per run and only read by every batch.
    /// </summary>
    private sealed class ReferenceData
    {
        public required Dictionary<int, LocationInfo> Locations { get; init; }
        public required HashSet<string> NewProvinceCodes { get; init; }
        public required Dictionary<string, string> ProvinceMap { get; init; }
        public required List<VatRateRow> VatRates { get; init; }
        public required decimal DefaultVatRate { get; init; }
    }

    /// <summary>
    /// Flat projection of an order and its related rows; fields from related entities are nullable,
    /// since those rows may be missing.
    /// </summary>
    private sealed class OrderRow
    {
        public int Id { get; init; }
        public DateTimeOffset? CreatedTime { get; init; }
        public int CustomerId { get; init; }
        public int SaleId { get; init; }
        public int SaleAgencyId { get; init; }
        public int? GoodsCategoryId { get; init; }
        public OrderFin? Fin { get; init; }
        public OrderStatus? Status { get; init; }
        public int? PickedupById { get; init; }
        public int? DeliveredById { get; init; }
        public int? AgencyPickedupId { get; init; }
        public int? AgencyDeliveredId { get; init; }
        public int? ExpectAgencyPickupId { get; init; }
        public int? ExpectAgencyDeliveryId { get; init; }
        public DateTimeOffset? PickupTime { get; init; }
        public DateTimeOffset? DeliveryDate { get; init; }
        public bool? UseCustomPriceList { get; init; }
    }
}
