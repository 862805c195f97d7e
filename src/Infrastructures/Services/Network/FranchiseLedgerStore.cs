/*
 * Reads and writes the franchise wallet ledger and related order data directly through Entity
 * Framework. Each method that accepts a FranchiseLedgerScope borrows that scope's context through
 * Ctx, so calls sharing a scope also share its change tracker and transaction. Without a scope,
 * the method opens a short-lived context of its own and disposes it afterwards. Reads build order
 * snapshots, wallet entries, price sources, route ids and agency lookups, while the Stamp methods
 * write order and fin fields only when a value changes. SavePlanAsync applies a whole ledger plan
 * at once, and LockWalletAsync takes a SQL Server application lock inside the scope's transaction
 * before summing a wallet's balance. A process-wide set of agency ids with enabled wallets is
 * cached for two minutes and dropped by InvalidateWalletCache.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Quotations;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Route = Lada.Framework.Data.Domains.Finance.Quotations.Route;
using WalletStatus = Lada.Framework.Data.Domains.Network.FranchiseWalletStatus;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Đọc/ghi sổ Ví bưu cục bằng <see cref="LadaDbContext"/> trực tiếp (EF) — không dùng RepositoryBase.</summary>
public class FranchiseLedgerStore : IFranchiseLedgerStore
{
    /// <summary>
    /// Used to create a fresh context whenever no scope is passed. Some methods always use a fresh
    /// context: the wallet cache load, AppendIssueAsync, FindRecheckOrderIdsAsync,
    /// IsPriceVersionUsedAsync and TryMarkLowBalanceNotifiedAsync.
    /// </summary>
    private readonly DbContextOptions<LadaDbContext> _options;

    /// <summary>
    /// LoadOrderAsync matches track names against this prefix, together with two track action
    /// types, to detect an earlier failed delivery.
    /// </summary>
    private const string DeliveryFailTrackPrefix = "Giao hàng thất bại";

    // Cache ngắn (2 phút) cho tập bưu cục có ví BẬT.
    private static readonly object WalletCacheLock = new();
    /// <summary>
    /// Null means not loaded yet or invalidated. Otherwise it holds the agency id set and the UTC
    /// time it was loaded. Because the field is static, every instance of the store shares it.
    /// </summary>
    private static (HashSet<int> Ids, DateTimeOffset At)? _walletCache;
    private static readonly TimeSpan WalletCacheTtl = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Only the options are kept, so the store holds no context of its own between calls.
    /// </summary>
    public FranchiseLedgerStore(DbContextOptions<LadaDbContext> options)
    {
        _options = options;
    }

    /// <summary>
    /// Wraps a context together with a flag saying whether this store created it. Each method
    /// disposes its lease with await using, so only contexts the store created itself get disposed.
    /// </summary>
    private readonly struct Lease : IAsyncDisposable
    {
        private readonly bool _owned;
        public Lease(LadaDbContext db, bool owned) { Db = db; _owned = owned; }
        public LadaDbContext Db { get; }
        /// <summary>
        /// A borrowed scope context is left open because the caller still needs it for later calls
        /// and for its transaction.
        /// </summary>
        public ValueTask DisposeAsync() => _owned ? Db.DisposeAsync() : ValueTask.CompletedTask;
    }

    /// <summary>
    /// With a scope, the scope's context is borrowed and not owned. Without one, a new context is
    /// created and owned, so its changes and its lifetime end with the method.
    /// </summary>
    private Lease Ctx(FranchiseLedgerScope? scope) =>
        scope != null ? new Lease(scope.Db, false) : new Lease(new LadaDbContext(_options), true);

    /// <summary>
    /// Returns null when the order is missing or soft-deleted, or when its OrderOps or OrderFin row
    /// is missing. Those rows and OrderTimeTrack are looked up by the order's own Id. All reads are
    /// untracked, so the returned entities are not attached to the context.
    /// </summary>
    public async Task<FranchiseLedgerOrderSnapshot?> LoadOrderAsync(int orderId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;

        var order = await db.Set<Lada.Framework.Data.Domains.Orders.Order>().AsNoTracking()
            .Where(o => o.Id == orderId && !o.IsDeleted)
            .FirstOrDefaultAsync();
        if (order == null) return null;

        var ops = await db.Set<OrderOps>().AsNoTracking()
            .Where(o => o.Id == orderId)
            .FirstOrDefaultAsync();
        var fin = await db.Set<OrderFin>().AsNoTracking()
            .Where(o => o.Id == orderId)
            .FirstOrDefaultAsync();
        // Both ops and fin are required by the snapshot, so a missing one yields null rather than
        // a partial result.
        if (ops == null || fin == null) return null;

        // The time track row is optional. When it is missing, PickupTime and DeliveryDate are left
        // null.
        var trackDates = await db.Set<OrderTimeTrack>().AsNoTracking()
            .Where(t => t.Id == orderId)
            .Select(t => new { t.PickupTime, t.DeliveryDate })
            .FirstOrDefaultAsync();

        // Only non-deleted packages are read. Their SubTotalWeight values are summed into
        // ChargeWeightGram, so packages of 500 and 1200 give 1700. An order with no packages gives
        // 0.
        var pkgs = await db.Set<OrderPackage>().AsNoTracking()
            .Where(p => p.OrderId == orderId && !p.IsDeleted)
            .Select(p => new { p.SubTotalWeight, p.GoodsCategoryId, p.Weight, p.Length, p.Width, p.Height, p.Quantity })
            .ToListAsync();

        // The first sender address and the first receiver address supply the ward ids. A missing
        // address of either type yields ward 0.
        var addrs = await db.Set<OrderAddress>().AsNoTracking()
            .Where(a => a.OrderId == orderId && !a.IsDeleted)
            .Select(a => new { a.AddressType, a.WardId })
            .ToListAsync();

        // Chủ KH.
        var customerOwner = await db.Set<Lada.Framework.Data.Domains.Crm.Customer>().AsNoTracking()
            .Where(c => c.Id == order.CustomerId)
            .Select(c => (int?)c.OwnerAgencyId)
            .FirstOrDefaultAsync();

        // Đơn từng giao thất bại — theo trạng thái hiện tại, nếu không thì quét lịch sử track.
        var hadFail = ops.Status == OrderStatus.DeliveryFailed
            || await db.Set<Lada.Framework.Data.Domains.Orders.OrderTrack>().AsNoTracking()
            .AnyAsync(t => t.OrderId == orderId && !t.IsDeleted
                && (t.TrackActionType == (TrackActionType)OrderActionType.DeliveredFail
                    || t.TrackActionType == TrackActionType.FromCRMVuaLong)
                && t.Name.StartsWith(DeliveryFailTrackPrefix));

        // CustomerOwnerAgencyId is null when the customer row is missing or has no owner.
        // HadDeliveryFail is true when the current status is DeliveryFailed. Failing that, it is
        // true when any non-deleted track has one of the two action types and a name starting with
        // the prefix. The track query runs only when the status check is false.
        return new FranchiseLedgerOrderSnapshot
        {
            Order = order,
            Ops = ops,
            Fin = fin,
            PickupTime = trackDates?.PickupTime,
            DeliveryDate = trackDates?.DeliveryDate,
            ChargeWeightGram = pkgs.Sum(p => p.SubTotalWeight), // CÂN NẶNG ĐƠN (chargeable total)
            SourceWardId = addrs.FirstOrDefault(w => w.AddressType == AddressType.SenderAddress)?.WardId ?? 0,
            DestWardId = addrs.FirstOrDefault(w => w.AddressType == AddressType.ReceiverAddress)?.WardId ?? 0,
            CustomerOwnerAgencyId = customerOwner,
            HadDeliveryFail = hadFail,
            HasPackageGoodsCategory = pkgs.Any(p => p.GoodsCategoryId > 0),
            Packages = pkgs.Select(p => new FranchiseLedgerPackage(
                p.Weight, p.Length, p.Width, p.Height, p.Quantity, p.SubTotalWeight)).ToList(),
        };
    }

    /// <summary>
    /// Entries are returned in ascending Id order, which is their insertion order, and deleted
    /// entries are excluded.
    /// </summary>
    public async Task<List<FranchiseWalletEntry>> LoadEntriesAsync(int orderId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        return await lease.Db.Set<FranchiseWalletEntry>().AsNoTracking()
            .Where(e => e.OrderId == orderId && !e.IsDeleted)
            .OrderBy(e => e.Id)
            .ToListAsync();
    }

    /// <summary>Bỏ cache tập bưu cục có ví — gọi ngay sau khi bật/tắt/tạo ví để tác động có hiệu lực tức thì.</summary>
    public static void InvalidateWalletCache()
    {
        // The next LoadWalletEnabledAgencyIdsAsync call then queries the database instead of
        // serving the old set.
        lock (WalletCacheLock) _walletCache = null;
    }

    /// <summary>
    /// A wallet counts as enabled only when it is not deleted, has status Enabled and has EnabledAt
    /// set. Every call returns a new HashSet copy, so callers may modify the result without
    /// touching the cache. This method ignores any scope and always reads committed data through
    /// its own context.
    /// </summary>
    public async Task<HashSet<int>> LoadWalletEnabledAgencyIdsAsync()
    {
        lock (WalletCacheLock)
        {
            // A hit requires the cached set to be younger than the TTL. If it was loaded at
            // 10:00:00, a call at 10:01:59 is served from cache, while a call at 10:02:00 reloads.
            if (_walletCache is var (ids, at) && DateTimeOffset.UtcNow - at < WalletCacheTtl)
                return new HashSet<int>(ids);
        }

        // The query runs outside the lock because awaiting is not allowed inside a lock. Two
        // concurrent misses may therefore both query, and the later store overwrites the earlier
        // one.
        await using var db = new LadaDbContext(_options);
        var fresh = (await db.Set<FranchiseWallet>().AsNoTracking()
                .Where(w => !w.IsDeleted && w.Status == WalletStatus.Enabled && w.EnabledAt != null)
                .Select(w => w.AgencyId)
                .ToListAsync()).ToHashSet();
        // The cache keeps the fresh instance, and the caller receives a separate copy on the next
        // line.
        lock (WalletCacheLock) _walletCache = (fresh, DateTimeOffset.UtcNow);
        return new HashSet<int>(fresh);
    }

    /// <summary>
    /// Checks go from cheapest to most expensive and return at the first match. An empty set
    /// returns false with no query, and an operator agency found in the set returns true with no
    /// query. Otherwise the method checks the order's agencies, then the customer's owner, and
    /// finally whether any wallet entry already exists for the order.
    /// </summary>
    public async Task<bool> IsFranchiseInvolvedAsync(int orderId, int operatorAgencyId, IReadOnlySet<int> franchiseAgencyIds, FranchiseLedgerScope? scope = null)
    {
        if (franchiseAgencyIds.Count == 0) return false;
        if (operatorAgencyId > 0 && franchiseAgencyIds.Contains(operatorAgencyId)) return true;

        await using var lease = Ctx(scope);
        var db = lease.Db;
        var row = await db.Set<Lada.Framework.Data.Domains.Orders.Order>().AsNoTracking()
            .Where(o => o.Id == orderId)
            .Join(db.Set<OrderOps>().AsNoTracking(),
                o => o.Id, ops => ops.Id,
                (o, ops) => new
                {
                    ops.AgencyId, ops.AgencyPickedupId, ops.AgencyDeliveredId, ops.ExpectAgencyDeliveryId, ops.AgencyDeliveryAssignedId,
                    o.SellerAgencyId,
                    o.CreatedAgencyId,
                    o.CustomerId,
                })
            .FirstOrDefaultAsync();
        // The inner join yields no row when either the order or its OrderOps row is missing, and
        // the method then reports no involvement.
        if (row == null) return false;

        // Nullable agency columns become 0, which the next check filters out with a > 0.
        int[] agencies =
        {
            row.AgencyId, row.AgencyPickedupId, row.AgencyDeliveredId, row.ExpectAgencyDeliveryId,
            row.AgencyDeliveryAssignedId ?? 0, row.SellerAgencyId ?? 0, row.CreatedAgencyId ?? 0,
        };
        if (agencies.Any(a => a > 0 && franchiseAgencyIds.Contains(a))) return true;

        // Chủ KH.
        var customerOwnerAgencyId = await db.Set<Lada.Framework.Data.Domains.Crm.Customer>().AsNoTracking()
            .Where(c => c.Id == row.CustomerId)
            .Select(c => c.OwnerAgencyId)
            .FirstOrDefaultAsync();
        // When the customer row is missing or has no owner, the value is null. The lifted
        // comparison with 0 is then false, and the check falls through.
        if (customerOwnerAgencyId > 0 && franchiseAgencyIds.Contains(customerOwnerAgencyId.Value)) return true;

        // An order that already has non-deleted ledger entries counts as involved even when none
        // of its current agencies is in the set.
        return await db.Set<FranchiseWalletEntry>().AsNoTracking()
            .AnyAsync(e => e.OrderId == orderId && !e.IsDeleted);
    }

    /// <summary>
    /// True when any non-deleted track of the order has the InboundOrder action type.
    /// </summary>
    public async Task<bool> HasLadaHubInboundAsync(int orderId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        return await lease.Db.Set<Lada.Framework.Data.Domains.Orders.OrderTrack>().AsNoTracking()
            .AnyAsync(t => t.OrderId == orderId && !t.IsDeleted && t.TrackActionType == TrackActionType.InboundOrder);
    }

    /// <summary>
    /// Non-positive ids are dropped and duplicates removed first, and an empty list returns an
    /// empty dictionary without a query. Users that are not found are absent from the result, and
    /// users with no agency map to 0.
    /// </summary>
    public async Task<Dictionary<int, int>> LoadUserAgencyIdsAsync(IEnumerable<int> userIds, FranchiseLedgerScope? scope = null)
    {
        var ids = userIds.Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, int>();

        await using var lease = Ctx(scope);
        var rows = await lease.Db.Set<Lada.Framework.Data.Domains.Identity.User>().AsNoTracking()
            .Where(u => ids.Contains(u.Id))
            .Select(u => new { u.Id, u.AgencyId })
            .ToListAsync();
        return rows.ToDictionary(r => r.Id, r => r.AgencyId ?? 0);
    }

    /// <summary>
    /// Returns null for a non-positive id, for a missing customer, or for a customer without an
    /// owner agency.
    /// </summary>
    public async Task<int?> LoadCustomerOwnerAgencyIdAsync(int customerId, FranchiseLedgerScope? scope = null)
    {
        if (customerId <= 0) return null;
        await using var lease = Ctx(scope);
        return await lease.Db.Set<Lada.Framework.Data.Domains.Crm.Customer>().AsNoTracking()
            .Where(c => c.Id == customerId)
            .Select(c => (int?)c.OwnerAgencyId)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Same filtering as LoadUserAgencyIdsAsync. Agencies that are not found are simply absent from
    /// the dictionary.
    /// </summary>
    public async Task<Dictionary<int, AgencyType>> LoadAgencyTypesAsync(IEnumerable<int> agencyIds, FranchiseLedgerScope? scope = null)
    {
        var ids = agencyIds.Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<int, AgencyType>();
        await using var lease = Ctx(scope);
        return (await lease.Db.Set<Agency>().AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.AgencyType })
                .ToListAsync())
            .ToDictionary(r => r.Id, r => r.AgencyType);
    }

    /// <summary>
    /// Loads OrderOps with tracking so the change can be saved. Nothing is saved or stamped when
    /// the row is missing or already holds this agency, so repeated calls leave UpdatedTime
    /// unchanged.
    /// </summary>
    public async Task StampDeliveryAssignedAsync(int orderId, int agencyId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var ops = await db.Set<OrderOps>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (ops == null || ops.AgencyDeliveryAssignedId == agencyId) return;
        ops.AgencyDeliveryAssignedId = agencyId;
        Stamp(ops, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// This is the inverse of StampDeliveryAssignedAsync. It is a no-op when no delivery agency is
    /// assigned.
    /// </summary>
    public async Task ClearDeliveryAssignedAsync(int orderId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var ops = await db.Set<OrderOps>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (ops == null || ops.AgencyDeliveryAssignedId == null) return;
        ops.AgencyDeliveryAssignedId = null;
        Stamp(ops, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Works in two steps: first the distance for the directed ward pair from source to
    /// destination, then the route band containing that distance. Returns null when either ward is
    /// not positive, when no endpoint with a positive distance exists, or when no band matches.
    /// </summary>
    public async Task<int?> ResolveRouteIdAsync(int sourceWardId, int destWardId, FranchiseLedgerScope? scope = null)
    {
        if (sourceWardId <= 0 || destWardId <= 0) return null;
        await using var lease = Ctx(scope);
        var db = lease.Db;

        // When several endpoint rows exist for the pair, the one with the lowest Id wins. The
        // reverse pair is not consulted.
        var distance = await db.Set<EndPoints>().AsNoTracking()
            .Where(e => e.StartId == sourceWardId && e.EndId == destWardId && !e.IsDeleted && e.Distance > 0)
            .OrderBy(e => e.Id)
            .Select(e => (int?)e.Distance)
            .FirstOrDefaultAsync();
        if (distance == null) return null;

        // Bands are open at the minimum and closed at the maximum. With a distance of 50 and bands
        // 0–50 and 50–100, the first band matches because 50 > 0 and 50 <= 50. Overlapping bands
        // are resolved by the lowest DistanceMin, then the lowest Id, and a band with a null bound
        // never matches.
        return await db.Set<Route>().AsNoTracking()
            .Where(r => !r.IsDeleted && distance > (int?)r.DistanceMin && distance <= (int?)r.DistanceMax)
            .OrderBy(r => r.DistanceMin).ThenBy(r => r.Id)
            .Select(r => (int?)r.Id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Loads all active, non-deleted price versions together with their non-deleted scopes and
    /// cells. When no version is active, the two child queries are skipped and empty lists are
    /// passed instead.
    /// </summary>
    public async Task<InternalPriceLedgerPriceSource> LoadPriceSourceAsync(FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var versions = await db.Set<InternalPriceVersion>().AsNoTracking()
            .Where(v => !v.IsDeleted && v.Status == InternalPriceVersionStatus.Active)
            .ToListAsync();
        var ids = versions.Select(v => v.Id).ToList();
        var scopes = ids.Count == 0
            ? new List<InternalPriceVersionScope>()
            : await db.Set<InternalPriceVersionScope>().AsNoTracking()
                .Where(s => ids.Contains(s.VersionId) && !s.IsDeleted)
                .ToListAsync();
        var cells = ids.Count == 0
            ? new List<InternalPriceCell>()
            : await db.Set<InternalPriceCell>().AsNoTracking()
                .Where(c => ids.Contains(c.VersionId) && !c.IsDeleted)
                .ToListAsync();
        return new InternalPriceLedgerPriceSource(versions, scopes, cells);
    }

    /// <summary>
    /// Seller and creator agencies go on the order, while price version and route go on OrderFin.
    /// Each row is changed and stamped only when its values differ, and a null argument clears the
    /// field. Both changes share one SaveChangesAsync call, and a missing row is skipped without
    /// affecting the other.
    /// </summary>
    public async Task StampOrderAsync(
        int orderId,
        int? sellerAgencyId,
        int? createdAgencyId,
        int? purchasePriceVersionId,
        int? priceRouteId,
        FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var order = await db.Set<Lada.Framework.Data.Domains.Orders.Order>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (order != null && (order.SellerAgencyId != sellerAgencyId || order.CreatedAgencyId != createdAgencyId))
        {
            order.SellerAgencyId = sellerAgencyId;
            order.CreatedAgencyId = createdAgencyId;
            Stamp(order, "agency-settle", DateTimeOffset.UtcNow, false);
        }

        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        var now = DateTimeOffset.UtcNow;
        if (fin != null && (fin.PurchasePriceVersionId != purchasePriceVersionId || fin.PriceRouteId != priceRouteId))
        {
            fin.PurchasePriceVersionId = purchasePriceVersionId;
            fin.PriceRouteId = priceRouteId;
            Stamp(fin, "agency-settle", now, false);
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The three cashier agencies are replaced together, and null clears a field. Nothing is saved
    /// when all three already match or when the fin row is missing.
    /// </summary>
    public async Task StampCashierAgenciesAsync(int orderId, int? codCashierAgencyId, int? sourceFeeCashierAgencyId, int? destFeeCashierAgencyId, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (fin == null) return;
        if (fin.CodCashierAgencyId == codCashierAgencyId && fin.SourceFeeCashierAgencyId == sourceFeeCashierAgencyId
            && fin.DestFeeCashierAgencyId == destFeeCashierAgencyId) return;
        fin.CodCashierAgencyId = codCashierAgencyId;
        fin.SourceFeeCashierAgencyId = sourceFeeCashierAgencyId;
        fin.DestFeeCashierAgencyId = destFeeCashierAgencyId;
        Stamp(fin, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Unlike the other stamp methods, this one has no equality check. Every call overwrites
    /// FeeSourceCollected, restamps the row and saves.
    /// </summary>
    public async Task StampSourceFeeCollectedAsync(int orderId, decimal amount, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (fin == null) return;
        fin.FeeSourceCollected = amount;
        Stamp(fin, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns 0 when the fin row is missing or all three held parts already match. Otherwise it
    /// saves the parts and returns their sum. With parts of 15000, 10000 and 5000, the method
    /// returns 30000. That sum is the new total, not the change from the old values.
    /// </summary>
    public async Task<int> MarkFranchiseHeldAsync(int orderId, FranchiseHeldParts parts, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (fin == null) return 0;
        if (fin.FeeSourceHeld == parts.SourceFee && fin.FeeDestHeld == parts.DestFee && fin.CodFeeHeld == parts.CodFee) return 0;
        fin.FeeSourceHeld = parts.SourceFee;
        fin.FeeDestHeld = parts.DestFee;
        fin.CodFeeHeld = parts.CodFee;
        Stamp(fin, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
        return parts.SourceFee + parts.DestFee + parts.CodFee;
    }

    /// <summary>
    /// Sets the flag only when it differs from the current value, so repeating the same value
    /// writes nothing.
    /// </summary>
    public async Task StampCodBelowFeeHoldAsync(int orderId, bool hold, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (fin == null || fin.CodBelowFeeHoldActive == hold) return;
        fin.CodBelowFeeHoldActive = hold;
        Stamp(fin, "agency-settle", DateTimeOffset.UtcNow, false);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Returns true only when the fee changed and was saved. ChargeWeightGram is filled only when
    /// the row has none yet, so later locks keep the first recorded weight. The supplied time
    /// serves as both the lock time and the audit time.
    /// </summary>
    public async Task<bool> LockOfficialFeeAsync(int orderId, decimal officialFee, int? chargeWeightGram, OfficialFeeSource source, DateTimeOffset at, FranchiseLedgerScope? scope = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var fin = await db.Set<OrderFin>().Where(o => o.Id == orderId && !o.IsDeleted).FirstOrDefaultAsync();
        if (fin == null || fin.OfficialFee == officialFee) return false;
        fin.OfficialFee = officialFee;
        fin.ChargeWeightGram ??= chargeWeightGram;
        fin.OfficialFeeLockedAt = at;
        fin.OfficialFeeSource = source;
        Stamp(fin, "agency-settle", at, false);
        await db.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Builds the application lock name from the wallet id. It is public and static so other code
    /// can contend for the same lock.
    /// </summary>
    public static string WalletLockResource(int walletId) => $"lada:franchise-wallet:{walletId}";

    /// <summary>
    /// Requires a scope with an open transaction, because the lock is owned by that transaction.
    /// Returns null when the agency has no enabled wallet. Otherwise it blocks other callers that
    /// lock the same wallet until this scope commits or rolls back. The balance is summed after the
    /// lock is granted.
    /// </summary>
    public async Task<FranchiseWalletLocked?> LockWalletAsync(int agencyId, FranchiseLedgerScope scope)
    {
        var db = scope.Db;
        var wallet = await db.Set<FranchiseWallet>().AsNoTracking()
            .Where(w => w.AgencyId == agencyId && !w.IsDeleted && w.Status == WalletStatus.Enabled && w.EnabledAt != null)
            .FirstOrDefaultAsync();
        if (wallet == null) return null;

        // The raw command runs on the context's own connection and must be enlisted in the scope's
        // transaction. ADO.NET providers such as SqlClient reject a command without it while a
        // local transaction is pending.
        var connection = db.Database.GetDbConnection();
        await using var command = connection.CreateCommand();
        command.Transaction = scope.Transaction.GetDbTransaction();
        // sp_getapplock returns 0 or 1 when the lock is granted and a negative value on timeout,
        // cancellation, deadlock or error. The return code is selected so ExecuteScalarAsync can
        // read it.
        command.CommandText = "DECLARE @result INT; EXEC @result = sp_getapplock @Resource = @resource, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = @timeout; SELECT @result;";
        var resource = command.CreateParameter();
        resource.ParameterName = "@resource";
        resource.DbType = System.Data.DbType.String;
        resource.Value = WalletLockResource(wallet.Id);
        command.Parameters.Add(resource);
        var timeout = command.CreateParameter();
        timeout.ParameterName = "@timeout";
        timeout.DbType = System.Data.DbType.Int32;
        // This is how long SQL Server waits for the lock, in milliseconds.
        timeout.Value = LockTimeoutMilliseconds;
        command.Parameters.Add(timeout);

        var result = Convert.ToInt32(await command.ExecuteScalarAsync());
        // Any negative code is reported as a timeout, and the message tells the user to retry
        // after a few seconds.
        if (result < 0) throw new TimeoutException($"Ví bưu cục #{agencyId} đang bị một thao tác khác giữ — thử lại sau ít giây.");

        var balance = await SumBalanceAsync(db, wallet.Id);
        return new FranchiseWalletLocked(wallet.Id, agencyId, balance, wallet.HoldAmount, wallet.BlockOutbound);
    }

    /// <summary>
    /// A lock wait of 10 seconds.
    /// </summary>
    private const int LockTimeoutMilliseconds = 10_000;

    /// <summary>
    /// Does nothing for an empty plan. It applies the plan in this order: inserts, status changes,
    /// recalculations and cashier updates, then a save, then reversal links with a second save.
    /// Without a scope it runs inside its own transaction, which it commits. With a scope,
    /// committing is left to the caller's transaction.
    /// </summary>
    public async Task SavePlanAsync(FranchiseLedgerPlan plan, string actorUserName, DateTimeOffset now, FranchiseLedgerScope? scope = null)
    {
        if (plan.IsEmpty) return;
        await using var lease = Ctx(scope);
        var db = lease.Db;

        // The transaction is null when a scope is given, and await using on null does nothing.
        // When an exception escapes, the transaction is disposed without a commit, which rolls it
        // back.
        await using var tx = scope == null ? await db.Database.BeginTransactionAsync() : null;
        try
        {
            // Dòng INSERT BẮT BUỘC định danh bưu cục. Cho phép ghi cả khi ví tắt nhưng MỌI agencyId phải
            // ánh xạ tới một ví — thiếu thì từ chối ghi toàn plan thay vì nhả dòng mồ côi.
            var agencyIds = plan.Inserts.Select(e => e.AgencyId).Distinct().ToList();
            // Wallets are matched regardless of status, so a disabled but existing wallet is
            // accepted. When any agency lacks a wallet, the exception is thrown before any entry
            // is added, so nothing from the plan is written.
            var wallets = await db.Set<FranchiseWallet>().AsNoTracking()
                .Where(w => agencyIds.Contains(w.AgencyId) && !w.IsDeleted)
                .ToListAsync();
            var missing = agencyIds.Where(a => wallets.All(w => w.AgencyId != a)).ToList();
            if (missing.Count > 0)
                throw new InvalidOperationException("Ví bưu cục: chi nhánh #" + string.Join(", #", missing) + " chưa bật ví — không ghi dòng Ví (plan v2 §1.1).");
            foreach (var entry in plan.Inserts)
            {
                // This lookup always finds a wallet, because agencies without one were rejected
                // above.
                entry.WalletId = wallets.First(w => w.AgencyId == entry.AgencyId).Id;
                Stamp(entry, actorUserName, now, isNew: true);
                db.Add(entry);
            }
            // Only entries already in the database, with Id > 0, are loaded with tracking and
            // updated. FirstAsync throws when the row is gone, and that aborts the whole plan
            // through the catch.
            foreach (var change in plan.StatusChanges.Where(c => c.Entry.Id > 0))
            {
                var entry = await db.Set<FranchiseWalletEntry>().FirstAsync(e => e.Id == change.Entry.Id);
                entry.Status = change.NewStatus;
                // PostedAt is set only on the first confirmation. It takes the planned entry's
                // PostedAt or, failing that, now, and a later status change keeps the original
                // value.
                if (change.NewStatus == WalletEntryStatus.Confirmed && entry.PostedAt == null)
                    entry.PostedAt = change.Entry.PostedAt ?? now;
                Stamp(entry, actorUserName, now, isNew: false);
            }
            // Recalculations apply only to entries that are still Pending and not attached to a
            // settlement. Other entries are skipped silently, so their amounts never change here.
            foreach (var recalculated in plan.Recalculations.Where(e => e.Id > 0))
            {
                var entry = await db.Set<FranchiseWalletEntry>().FirstAsync(e => e.Id == recalculated.Id);
                if (entry.Status != WalletEntryStatus.Pending || entry.SettlementId.HasValue) continue;
                entry.Amount = recalculated.Amount;
                entry.Basis = recalculated.Basis;
                entry.PriceVersionId = recalculated.PriceVersionId;
                entry.PriceVersionCode = recalculated.PriceVersionCode;
                entry.PriceCellId = recalculated.PriceCellId;
                entry.RouteId = recalculated.RouteId;
                entry.ChargeWeightGram = recalculated.ChargeWeightGram;
                Stamp(entry, actorUserName, now, isNew: false);
            }
            // All three cashier fields are overwritten, including with nulls.
            foreach (var updated in plan.CashierUpdates.Where(e => e.Id > 0))
            {
                var entry = await db.Set<FranchiseWalletEntry>().FirstAsync(e => e.Id == updated.Id);
                entry.CashierUserId = updated.CashierUserId;
                entry.CashierUserName = updated.CashierUserName;
                entry.CashierAgencyId = updated.CashierAgencyId;
                Stamp(entry, actorUserName, now, isNew: false);
            }
            // This save assigns database Ids to the inserted entries, and the reversal links below
            // depend on those Ids.
            await db.SaveChangesAsync();

            // Gán ReversalOfEntryId SAU khi dòng gốc đã có Id thật.
            var links = plan.ReversalLinks
                .Where(l => l.Reversal.ReversalOfEntryId == null && l.Original.Id > 0)
                .ToList();
            // Links are skipped when the reversal is already linked or the original still has no
            // Id. The second save persists only reversals this context tracks, such as the entries
            // added from plan.Inserts above.
            foreach (var (reversal, original) in links)
                reversal.ReversalOfEntryId = original.Id;
            if (links.Count > 0) await db.SaveChangesAsync();

            // Only the transaction this method began is committed here.
            if (tx != null) await tx.CommitAsync();
        }
        catch
        {
            // Context chia sẻ (scope): xoá ChangeTracker để dòng Added mồ côi không bị lần save sau commit.
            if (scope != null) db.ChangeTracker.Clear();
            // The exception is rethrown after cleanup so the caller sees the original failure. An
            // owned context is disposed by the lease, and an owned transaction rolls back.
            throw;
        }
    }

    /// <summary>
    /// Reconciles the order's open issues with the current messages. Blank messages are dropped,
    /// the rest are cut to OpenMessageMax characters, and duplicates are removed. Returns the
    /// number of new issue rows. Suppose open issues A and B exist, the messages are B and C,
    /// resolveOthers is true and A's kind is resolvable. Then A is resolved, B's SeenCount rises, C
    /// is added, and the method returns 1.
    /// </summary>
    public async Task<int> SyncIssuesAsync(int orderId, string orderCode, IReadOnlyCollection<string> messages, DateTimeOffset now,
        bool resolveOthers = true, FranchiseLedgerScope? scope = null, FranchiseLedgerIssueKind kind = default, int? agencyId = null)
    {
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var open = await db.Set<FranchiseLedgerIssue>().Where(i => i.OrderId == orderId && !i.IsResolved && !i.IsDeleted).ToListAsync();
        var wanted = messages.Where(m => !string.IsNullOrWhiteSpace(m))
            .Select(m => m.Length > OpenMessageMax ? m[..OpenMessageMax] : m).Distinct().ToList();
        // Chỉ đóng các dòng thuộc kind mà replay này giải quyết.
        var resolvable = FranchiseLedgerIssueKinds.ResolvedBy(kind);

        foreach (var line in open)
        {
            // Matching is by message text alone, whatever the line's IssueKind.
            if (wanted.Contains(line.Message)) { line.SeenCount++; line.LastSeenAt = now; }
            else if (resolveOthers && resolvable.Contains(line.IssueKind))
            {
                line.IsResolved = true;
                line.ResolvedAt = now;
            }
            else continue;
            // Only lines that were incremented or resolved are stamped; the continue above leaves
            // the others untouched.
            Stamp(line, "franchise-ledger", now, false);
        }

        var added = 0;
        // New rows carry the kind and agency given to this call.
        foreach (var msg in wanted.Where(m => open.All(i => i.Message != m)))
        {
            var line = new FranchiseLedgerIssue { OrderId = orderId, OrderCode = orderCode, Message = msg, LastSeenAt = now, SeenCount = 1, IssueKind = kind, AgencyId = agencyId };
            Stamp(line, "franchise-ledger", now, true);
            db.Add(line);
            added++;
        }
        // Skips the round trip when nothing was incremented, resolved or added.
        if (db.ChangeTracker.HasChanges()) await db.SaveChangesAsync();
        return added;
    }

    /// <summary>
    /// Always inserts a new row, without checking for an open issue with the same message, and
    /// leaves AgencyId unset.
    /// </summary>
    public async Task AppendIssueAsync(int orderId, string orderCode, string message, FranchiseLedgerIssueKind kind, DateTimeOffset now)
    {
        // Dùng context RIÊNG của store, vì context bên ngoài vừa lỗi có thể còn dòng Added mồ côi trong ChangeTracker.
        await using var db = new LadaDbContext(_options);
        var line = new FranchiseLedgerIssue { OrderId = orderId, OrderCode = orderCode, Message = message.Length > OpenMessageMax ? message[..OpenMessageMax] : message, LastSeenAt = now, SeenCount = 1, IssueKind = kind };
        Stamp(line, "franchise-ledger", now, true);
        db.Add(line);
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Collects order ids from three sources: recent ledger entries, orders whose delivered or
    /// expected delivery agency is in the set, and recently updated orders of customers owned by
    /// those agencies. Only the first and third sources are limited by since. An empty agency set
    /// returns an empty list without a query.
    /// </summary>
    public async Task<List<int>> FindRecheckOrderIdsAsync(DateTimeOffset since, IReadOnlyCollection<int> franchiseAgencyIds, int limit)
    {
        await using var db = new LadaDbContext(_options);
        if (franchiseAgencyIds.Count == 0) return new List<int>();
        // Materialised as a list so EF can translate Contains into an IN list.
        var fr = franchiseAgencyIds.ToList();

        // Đơn có dòng ledger ghi gần đây.
        var fromLedger = db.Set<FranchiseWalletEntry>().AsNoTracking()
            .Where(e => !e.IsDeleted && e.OrderId != null && e.CreatedTime != null && e.CreatedTime >= since)
            .Select(e => e.OrderId!.Value);

        // Đơn có bưu cục giao/dự kiến giao thuộc phạm vi ví.
        var fromOrder = db.Set<Lada.Framework.Data.Domains.Orders.Order>().AsNoTracking()
            .Join(db.Set<OrderOps>().AsNoTracking(), o => o.Id, ops => ops.Id,
                (o, ops) => new { o.Id, AgencyDeliver = (int?)ops.AgencyDeliveredId, AgencyExpect = (int?)ops.ExpectAgencyDeliveryId })
            .Where(x => x.AgencyDeliver != null && fr.Contains(x.AgencyDeliver.Value)
                || x.AgencyExpect != null && fr.Contains(x.AgencyExpect.Value))
            .Select(x => x.Id);

        // Đơn của KH thuộc bưu cục có ví, cập nhật gần đây.
        var ownedCustomers = db.Set<Lada.Framework.Data.Domains.Crm.Customer>().AsNoTracking()
            .Where(c => c.OwnerAgencyId != null && fr.Contains(c.OwnerAgencyId.Value))
            .Select(c => c.Id);
        // ownedCustomers stays a query, so it is sent as a subquery rather than loaded into
        // memory.
        var fromCustomer = db.Set<Lada.Framework.Data.Domains.Orders.Order>().AsNoTracking()
            .Where(o => ownedCustomers.Contains(o.CustomerId) && o.UpdatedTime != null && o.UpdatedTime >= since)
            .Select(o => o.Id);

        // All three queries are combined into one SQL statement. Take has no OrderBy, so when more
        // than limit ids qualify, which ones come back is not fixed.
        return await fromLedger.Union(fromOrder).Union(fromCustomer).Distinct().Take(limit).ToListAsync();
    }

    /// <summary>
    /// True when any non-deleted wallet entry or any order references the version, and orders are
    /// checked regardless of deletion. The order query runs only when no entry matched.
    /// </summary>
    public async Task<bool> IsPriceVersionUsedAsync(int versionId)
    {
        await using var db = new LadaDbContext(_options);
        var usedByEntry = await db.Set<FranchiseWalletEntry>().AsNoTracking()
            .AnyAsync(e => e.PriceVersionId == versionId && !e.IsDeleted);
        return usedByEntry || await db.Set<Lada.Framework.Data.Domains.Orders.Order>().AsNoTracking()
            .AnyAsync(o => o.PurchasePriceVersionId == versionId);
    }

    /// <summary>
    /// Returns null for a non-positive agency or an agency without an enabled wallet. It takes no
    /// lock, so the balance is only a point-in-time reading.
    /// </summary>
    public async Task<FranchiseWalletBalance?> LoadWalletBalanceAsync(int agencyId, FranchiseLedgerScope? scope = null)
    {
        if (agencyId <= 0) return null;
        await using var lease = Ctx(scope);
        var db = lease.Db;
        var wallet = await db.Set<FranchiseWallet>().AsNoTracking()
            .Where(w => w.AgencyId == agencyId && !w.IsDeleted && w.Status == WalletStatus.Enabled && w.EnabledAt != null)
            .Select(w => new { w.Id, w.WarningThreshold })
            .FirstOrDefaultAsync();
        if (wallet == null) return null;
        return new FranchiseWalletBalance(wallet.Id, agencyId, await SumBalanceAsync(db, wallet.Id), wallet.WarningThreshold);
    }

    /// <summary>
    /// The conditional update works as a one-time claim. Only a caller that finds
    /// LowBalanceNotifiedAt still null on an enabled, non-deleted wallet gets true, and concurrent
    /// callers get false. The interpolated values are sent as SQL parameters.
    /// </summary>
    public async Task<bool> TryMarkLowBalanceNotifiedAsync(int walletId, DateTimeOffset now)
    {
        await using var db = new LadaDbContext(_options);
        var updated = await db.Database.ExecuteSqlInterpolatedAsync(
            $"UPDATE dbo.FranchiseWallet SET LowBalanceNotifiedAt = {now}, UpdatedTime = {now}, UpdatedByUserName = 'alert-worker', UpdatedBy = 0 WHERE Id = {walletId} AND IsDeleted = 0 AND Status = {(int)WalletStatus.Enabled} AND LowBalanceNotifiedAt IS NULL");
        return updated == 1;
    }

    /// <summary>
    /// Shared by LockWalletAsync and LoadWalletBalanceAsync. Pending and other statuses not listed
    /// are excluded. Suppose a Confirmed entry of +500000, a Draft entry of -120000 and a Pending
    /// entry of -30000. The balance is then 380000, and a wallet with no counted rows yields 0
    /// through the nullable sum.
    /// </summary>
    internal static async Task<decimal> SumBalanceAsync(LadaDbContext db, int walletId)
    {
        // Số dư = tổng các dòng không phải tạm tính (Informational) ở các trạng thái được tính vào sổ.
        var sum = await db.Set<FranchiseWalletEntry>().AsNoTracking()
            .Where(e => e.WalletId == walletId && !e.IsDeleted && !e.IsInformational
                     && (e.Status == WalletEntryStatus.Draft || e.Status == WalletEntryStatus.Confirmed
                         || e.Status == WalletEntryStatus.Reclaimed || e.Status == WalletEntryStatus.LedgeredOnly))
            .SumAsync(e => (decimal?)e.Amount);
        return sum ?? 0m;
    }

    // Độ dài tối đa của message issue.
    private const int OpenMessageMax = 1000;

    /// <summary>
    /// Fills audit fields on any BaseEntity. The user name carries the actor, while CreatedBy and
    /// UpdatedBy are set to 0. Creation fields are written only when isNew is true, so updates keep
    /// the original creator and time.
    /// </summary>
    private static void Stamp(BaseEntity entity, string userName, DateTimeOffset now, bool isNew)
    {
        if (isNew)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = 0;
            entity.CreatedByUserName = userName;
        }
        entity.UpdatedTime = now;
        entity.UpdatedBy = 0;
        entity.UpdatedByUserName = userName;
    }
}
