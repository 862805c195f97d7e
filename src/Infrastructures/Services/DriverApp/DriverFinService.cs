/*
 * Builds the financial view a driver sees for orders where the given user is the cashier for the
 * send fee, the receive fee or the COD amount, and offers a paged search over those orders. The
 * optional franchise ledger decides which orders are "wallet orders": they feed only the
 * held-today figures, while all other orders feed the pending totals, the recent list and the
 * search. Both public methods map orders to DriverFinOrderItem and then run EnrichAddressesAsync
 * to add ward address text and a route name.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using System.Threading.Tasks;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Orders;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp
{
    // =========================================
    // Service Implementations
    // =========================================

    /// <summary>
    /// Hold (PendingFinalize) = FeeStage 2 hoặc CodStage 2.
    /// Wallet = Hold + CollectedTime hôm nay.
    /// </summary>
    public class DriverFinService : IDriverFinService
    {
        private readonly IRepository<OrderFin> _orderFinRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly ILocationService _locationService;
        /// <summary>
        /// Optional; when it is null, WalletHolderAsync returns null, so no order is a wallet order
        /// and the Search cutoff filter is skipped.
        /// </summary>
        private readonly IFranchiseLedgerService? _franchiseLedger;
        /// <summary>
        /// Source of "now" for GetDriverFinancialInfo; it can be injected so the "today" window can
        /// be pinned.
        /// </summary>
        private readonly Func<DateTimeOffset> _clock;

        public DriverFinService(
            IRepository<OrderFin> orderFinRepository,
            IRepository<Order> orderRepository,
            ILocationService locationService,
            IFranchiseLedgerService? franchiseLedger = null,
            Func<DateTimeOffset>? clock = null)
        {
            _orderFinRepository = orderFinRepository;
            _orderRepository = orderRepository;
            _locationService = locationService;
            _franchiseLedger = franchiseLedger;
            // Without an injected clock the service falls back to DateTimeHelper.CurrentTime.
            _clock = clock ?? DateTimeHelper.CurrentTime;
        }

        #region Helper: Wallet order guard

        /// <summary>
        /// Null whenever no ledger is configured; otherwise whatever the ledger resolves for this
        /// user, which may also be null.
        /// </summary>
        private async Task<FranchiseWalletHolder?> WalletHolderAsync(int userId)
            => _franchiseLedger == null
                ? null
                : await _franchiseLedger.ResolveWalletHolderAsync(userId);

        /// <summary>
        /// An order counts as a wallet order only when a holder exists and one of these holds: the
        /// holder has no cutoff, the order has no creation time, or the order was created at or
        /// after the cutoff. For example, with a cutoff at noon, an order created at 11:59 is not a
        /// wallet order and one created at 12:00 is.
        /// </summary>
        private static bool IsWalletOrder(FranchiseWalletHolder? holder, DateTimeOffset? createdTime)
            => holder != null
                && (!holder.Cutoff.HasValue
                    || !createdTime.HasValue
                    || createdTime.Value >= holder.Cutoff.Value);

        #endregion

        #region Shared helper: Enrich addresses from IDs

        /// <summary>
        /// Load đầy đủ được chuỗi địa chỉ hành chính cho các item.
        /// </summary>
        private async Task EnrichAddressesAsync(IEnumerable<DriverFinOrderItem> items)
        {
            // Callers pass materialized lists, which matters because the items are enumerated
            // several times and each item is changed in place.
            if (items == null || !items.Any()) return;

            // Source and destination ward ids are merged into one distinct list of positive ids so
            // the location service is called once per batch instead of once per item.
            var wardIds = items
                .SelectMany(i => new[] { i.SourceWardId, i.DestWardId })
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (!wardIds.Any()) return;

            // Each item is matched to its address by ward id. An entry that is missing or has Id 0
            // leaves that side of the item unchanged.
            var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);

            foreach (var item in items)
            {
                if (item.SourceWardId > 0)
                {
                    var addr = fullAddresses.FirstOrDefault(f => f.Id == item.SourceWardId);
                    if (addr != null && addr.Id > 0)
                    {
                        // The ward text is appended to any street text already present. Running
                        // this method twice on the same items would append it a second time.
                        item.SourceAddress = !string.IsNullOrEmpty(item.SourceAddress)
                            ? $"{item.SourceAddress}, {addr.FullAddress}"
                            : addr.FullAddress;

                        if (!string.IsNullOrEmpty(addr.CityName))
                        {
                            // The source city replaces any RouteName set during mapping. The
                            // destination step below then appends to it, so source city A and
                            // destination city B give "A - B".
                            item.RouteName = addr.CityName;
                        }
                    }
                }

                if (item.DestWardId > 0)
                {
                    var addr = fullAddresses.FirstOrDefault(f => f.Id == item.DestWardId);
                    if (addr != null && addr.Id > 0)
                    {
                        item.DestAddress = !string.IsNullOrEmpty(item.DestAddress)
                            ? $"{item.DestAddress}, {addr.FullAddress}"
                            : addr.FullAddress;

                        if (!string.IsNullOrEmpty(addr.CityName))
                        {
                            // When the source gave no city, this appends to whatever RouteName the
                            // mapping produced, or sets it to the destination city alone if
                            // RouteName is empty.
                            item.RouteName = !string.IsNullOrEmpty(item.RouteName)
                                ? $"{item.RouteName} - {addr.CityName}"
                                : addr.CityName;
                        }
                    }
                }

                // ContactAddress must be copied only after both sides have been enriched, so that
                // it carries the full text. Any other AddressType leaves it as mapped.
                if (item.AddressType == "Source")
                {
                    item.ContactAddress = item.SourceAddress;
                }
                else if (item.AddressType == "Dest")
                {
                    item.ContactAddress = item.DestAddress;
                }
            }
        }

        #endregion

        #region Get Driver Financial Info

        /// <summary>
        /// Lấy thông tin tài chính cho Driver dashboard.
        /// 1. Start từ OrderFin
        /// 2. Filter per-action: mỗi action (phí/COD) phải có cashier = user VÀ stage đúng
        /// 3. Include(Order)
        /// </summary>
        public async Task<DriverFinModel> GetDriverFinancialInfo(int userId)
        {
            var result = new DriverFinModel();

            try
            {
                var vn = FranchiseSettlementRules.VietnamOffset;
                // "Today" is the calendar date at the Vietnam offset, so at 01:00 local time it is
                // already the new day even though UTC is still on the previous date.
                var today = _clock().ToOffset(vn).Date;
                // Midnight at the Vietnam offset is the lower bound the database query uses for
                // actions in the Done stage. Actions in the Success stage are fetched whenever
                // they were collected.
                var todayStart = new DateTimeOffset(today, vn);

                // Lấy OrderFin mà user là cashier: stage Success, hoặc Done và thu từ hôm nay
                var userOrders = await _orderFinRepository.Query()
                    .Where(of =>
                        // --- Filter per-action: mỗi action phải có cashier = user VÀ stage đúng ---
                        // Case A: Phí gửi
                        (
                            of.SourceFeeCashierId == userId
                            && (of.SourceFeeStage == OrderFeeStage.Success
                                || (of.SourceFeeStage == OrderFeeStage.Done
                                    && of.SourceFeeCollectedTime >= todayStart))
                        )
                        // Case B: Phí nhận
                        || (
                            of.DestFeeCashierId == userId
                            && (of.DestFeeStage == OrderFeeStage.Success
                                || (of.DestFeeStage == OrderFeeStage.Done
                                    && of.DestFeeCollectedTime >= todayStart))
                        )
                        // Case C: COD
                        || (
                            of.CodCashierId == userId
                            && (of.CodStage == OrderCodStage.Success
                                || (of.CodStage == OrderCodStage.Done
                                    && of.CodCollectedTime >= todayStart))
                        )
                    )
                    .Select(h => new
                    {
                        Fin = h,
                        CreatedTime = h.Order.CreatedTime,
                    })
                    .ToListAsync();

                // ====== Guard wallet-order ======
                var walletHolder = await WalletHolderAsync(userId);

                // ====== Lọc hôm nay (per-action) ======
                var walletFinRows = userOrders
                    .Where(h => IsWalletOrder(walletHolder, h.CreatedTime))
                    .Select(h => h.Fin)
                    .ToList();

                // Each action is checked again on its own, because a row fetched for one action
                // may hold another action that belongs to someone else or sits in a different
                // stage. Only collection times that fall on today's Vietnam date count, so Success
                // actions collected on earlier days drop out here.
                var sourceFeeCollectedToday = walletFinRows
                    .Where(of =>
                        of.SourceFeeCashierId == userId
                        && (of.SourceFeeStage == OrderFeeStage.Success
                            || of.SourceFeeStage == OrderFeeStage.Done)
                        && of.SourceFeeCollectedTime != null
                        && of.SourceFeeCollectedTime.Value.ToOffset(vn).Date == today
                    )
                    .ToList();

                var destFeeCollectedToday = walletFinRows
                    .Where(of =>
                        of.DestFeeCashierId == userId
                        && (of.DestFeeStage == OrderFeeStage.Success
                            || of.DestFeeStage == OrderFeeStage.Done)
                        && of.DestFeeCollectedTime != null
                        && of.DestFeeCollectedTime.Value.ToOffset(vn).Date == today
                    )
                    .ToList();

                var codCollectedToday = walletFinRows
                    .Where(of =>
                        of.CodCashierId == userId
                        && (of.CodStage == OrderCodStage.Success
                            || of.CodStage == OrderCodStage.Done)
                        && of.CodCollectedTime != null
                        && of.CodCollectedTime.Value.ToOffset(vn).Date == today
                    )
                    .ToList();

                // ====== Hold = tổng tiền đã thu nhưng chưa nộp ======
                result.WalletHeldAmount =
                    sourceFeeCollectedToday.Sum(of => of.SourceFeeCollectedAmount ?? of.SourceFee)
                    + destFeeCollectedToday.Sum(of => of.DestFee)
                    + codCollectedToday.Sum(of => of.CollectAmount);

                // Ids are made distinct, so one order whose send fee (20,000) and COD (100,000)
                // were both collected today adds 120,000 to the held amount but only 1 to the
                // count.
                result.WalletHeldOrderCount = sourceFeeCollectedToday.Concat(destFeeCollectedToday).Concat(codCollectedToday)
                    .Select(of => of.Id).Distinct().Count();

                // ====== Load recent orders ======
                var cuttoffOrders = userOrders
                    .Where(h =>
                        !IsWalletOrder(walletHolder, h.CreatedTime)
                        && (
                            // Case A
                            (h.Fin.SourceFeeCashierId == userId
                             && h.Fin.SourceFeeStage == OrderFeeStage.Success)
                            // Case B
                            || (h.Fin.DestFeeCashierId == userId
                                && h.Fin.DestFeeStage == OrderFeeStage.Success)
                            // Case C
                            || (h.Fin.CodCashierId == userId
                                && h.Fin.CodStage == OrderCodStage.Success)
                        )
                    )
                    .Select(h => h.Fin)
                    .ToList();

                // These totals cover only actions still in the Success stage on orders that are
                // not wallet orders; actions in the Done stage add nothing here.
                result.TotalSourceFee = cuttoffOrders
                    .Where(of => of.SourceFeeCashierId == userId && of.SourceFeeStage == OrderFeeStage.Success)
                    .Sum(of => of.SourceFee);
                result.TotalDestFee = cuttoffOrders
                    .Where(of => of.DestFeeCashierId == userId && of.DestFeeStage == OrderFeeStage.Success)
                    .Sum(of => of.DestFee);
                result.TotalCollectAmount = cuttoffOrders
                    .Where(of => of.CodCashierId == userId && of.CodStage == OrderCodStage.Success)
                    .Sum(of => of.CollectAmount);

                // Every order that passes the filter is included here. The limit of 10 is applied
                // only by the database query below.
                var recentOrderIds = cuttoffOrders
                    .Select(of => of.Id).ToList();

                // The ten newest orders by creation time among those ids are reloaded with their
                // related data and mapped for this user, and only those ten are enriched.
                var recentOrders = (await _orderRepository.Query()
                        .Include(o => o.OrderFin)
                        .Include(o => o.Customer)
                        .Include(o => o.OrderOps)
                        .Include(o => o.Addresses)
                        .Where(o => recentOrderIds.Contains(o.Id))
                        .OrderByDescending(o => o.CreatedTime)
                        .Take(10)
                        .ToListAsync())
                    .Select(x => x.ToDriverFinOrderItem(userId))
                    .ToList();

                // Enrich địa chỉ đầy đủ
                await EnrichAddressesAsync(recentOrders);

                // Any exception raised while building the result is caught below and replaced by
                // an empty model, so callers get zeros and no orders instead of an error.
                result.RecentOrders = recentOrders;
            }
            catch (Exception)
            {
                result = new DriverFinModel();
            }

            return result;
        }

        #endregion

        #region Search

        /// <summary>
        /// Tìm kiếm đơn hàng tài chính của Driver (phân trang), lọc theo khoảng ngày thu tiền.
        /// </summary>
        public async Task<SmartTableResult<DriverFinOrderItem>> Search(SmartTableParam param, int userId)
        {
            // This matches the current cashier or the original cashier for any of the three
            // actions, which is wider than the dashboard query that checks only the current
            // cashier together with a stage.
            var query = _orderRepository.Query()
                .Include(o => o.OrderFin)
                .Include(o => o.Customer)
                .Include(o => o.OrderOps)
                .Include(o => o.Addresses)
                .Where(o => o.OrderFin != null
                    && (o.OrderFin.SourceFeeCashierId == userId
                        || o.OrderFin.DestFeeCashierId == userId
                        || o.OrderFin.CodCashierId == userId
                        || o.OrderFin.OriginalSourceFeeCashierId == userId
                        || o.OrderFin.OriginalDestFeeCashierId == userId
                        || o.OrderFin.OriginalCodCashierId == userId));

            // ====== Guard wallet-order ======
            var walletHolder = await WalletHolderAsync(userId);
            // This filter is the opposite of IsWalletOrder: only orders created before the cutoff
            // are kept, and a holder without a cutoff makes the result empty. Rows with a null
            // CreatedTime fail the comparison and are also left out.
            if (walletHolder != null)
            {
                query = walletHolder.Cutoff is DateTimeOffset cutoff
                    ? query.Where(o => o.CreatedTime < cutoff)
                    : query.Where(o => false);
            }

            // Date filtering applies only when both bounds are given; a range with only one bound
            // is ignored.
            if (param?.Search?.PredicateObject != null)
            {
                dynamic predicate = param.Search.PredicateObject;
                if (predicate.CollectedStart != null && predicate.CollectedEnd != null)
                {
                    // These are runtime conversions from the dynamic predicate, so a value that
                    // cannot convert to DateTimeOffset throws here.
                    DateTimeOffset collectedStart = predicate.CollectedStart;
                    DateTimeOffset collectedEnd = predicate.CollectedEnd;
                    DateTimeOffset startParam = DateTimeHelper.StartOfDay(collectedStart);
                    DateTimeOffset endParam = DateTimeHelper.EndOfDay(collectedEnd);

                    // An order matches when any one of its three collection times falls inside the
                    // inclusive range, whatever stage that action is in.
                    query = query.Where(x =>
                        (x.OrderFin.SourceFeeCollectedTime != null
                         && x.OrderFin.SourceFeeCollectedTime >= startParam
                         && x.OrderFin.SourceFeeCollectedTime <= endParam)
                        || (x.OrderFin.DestFeeCollectedTime != null
                            && x.OrderFin.DestFeeCollectedTime >= startParam
                            && x.OrderFin.DestFeeCollectedTime <= endParam)
                        || (x.OrderFin.CodCollectedTime != null
                            && x.OrderFin.CodCollectedTime >= startParam
                            && x.OrderFin.CodCollectedTime <= endParam));
                }
            }

            // This always replaces any sort the caller supplied, so results are ordered newest id
            // first.
            param.Sort = new Sort { Predicate = "Id", Reverse = true };

            // Enrichment runs after paging, so the location service is queried only for the wards
            // on the returned page.
            var result = await query.ToSmartTableResultAsync(param, x => x.ToDriverFinOrderItem(userId));

            // Enrich địa chỉ đầy đủ
            await EnrichAddressesAsync(result.Items);

            return result;
        }

        #endregion
    }
}
