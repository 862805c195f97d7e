/*
 * Keeps a per-order wallet ledger for franchise post-office agencies, meaning agencies that are in
 * the wallet-enabled set and whose type is Postoffice. Each public entry point loads that agency
 * set and an order snapshot from IFranchiseLedgerStore; these include order creation, order
 * events, hub outbound and inbound gates, pickup collection, official-fee locking, customer
 * reconciliation and the nightly recheck. Most of them then go through RunAsync. RunAsync stamps
 * the seller, creator agency, purchase price version and route, builds a FranchiseLedgerOrder and
 * asks FranchiseLedgerPlanner for a plan against the existing entries. It then saves that plan and
 * syncs the order's issues. The start date, recheck window, flags and fee parameters are read from
 * IAppConfigService on every call, and time comes from an injectable clock. Many entry points
 * catch exceptions, log them and record a ServiceError issue instead of failing the order
 * operation, leaving the nightly recheck to redo the work.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using LadaPriceTableKind = Lada.Framework.Data.Domains.Network.InternalPriceTableKind;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Holds no mutable state beyond its injected dependencies, so every call reloads the
/// wallet-enabled agency set and configuration rather than caching them.
/// </summary>
public class FranchiseLedgerService : IFranchiseLedgerService
{
    /// <summary>
    /// Orders whose created date is earlier than this date get no entries, forecast, hold decision
    /// or late lock. A value that is blank or cannot be parsed means there is no cutoff at all.
    /// </summary>
    public const string StartDateKey = "FranchiseWallet.StartDate";
    /// <summary>
    /// Number of days back that RecheckAsync scans. A missing, non-numeric or non-positive value
    /// falls back to 7.
    /// </summary>
    public const string RecheckDaysKey = "FranchiseWallet.RecheckDays";

    /// <summary>Người ghi cho các bút toán do hệ thống lập (không có người thao tác).</summary>
    public const string SystemActor = "franchise-ledger";

    /// <summary>
    /// Upper bound passed to FindRecheckOrderIdsAsync, so one nightly run reconciles at most this
    /// many orders.
    /// </summary>
    private const int RecheckLimit = 5000;

    private readonly IFranchiseLedgerStore _store;
    private readonly IAppConfigService _appConfig;
    private readonly ILogger<FranchiseLedgerService> _logger;
    /// <summary>
    /// Every "now", every timestamp written, and the fallback for a missing order created time go
    /// through this delegate, so a fixed clock makes all date checks deterministic.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// When null, the invariant-broken, order-hold and low-balance notifications are all skipped,
    /// and WarnLowBalanceAsync returns immediately.
    /// </summary>
    private readonly IFranchiseNotifier? _notifier;
    /// <summary>
    /// When null, inbound locking never requotes and the declared volumetric sum counts as 0, so an
    /// actual weight alone sets the charge weight.
    /// </summary>
    private readonly IOfficialFeeRequoter? _requoter;

    public FranchiseLedgerService(
        IFranchiseLedgerStore store,
        IAppConfigService appConfig,
        ILogger<FranchiseLedgerService> logger,
        Func<DateTimeOffset>? clock = null,
        IFranchiseNotifier? notifier = null,
        IOfficialFeeRequoter? requoter = null)
    {
        _store = store;
        _appConfig = appConfig;
        _logger = logger;
        // Falls back to DateTimeHelper.CurrentTime when no clock is injected.
        _clock = clock ?? DateTimeHelper.CurrentTime;
        _notifier = notifier;
        _requoter = requoter;
    }

    /// <summary>
    /// Called when an order is created; it only stamps the order and never writes ledger entries.
    /// Every failure is logged and recorded as an issue, so order creation is never interrupted.
    /// </summary>
    public async Task StampOrderAsync(int orderId, int creatorUserId)
    {
        try
        {
            var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            // With no wallet-enabled agency at all, nothing is stamped and the order is left for
            // later passes.
            if (franchise.Count == 0)
            {
                return;
            }

            // The creator's agency comes from the user-to-agency map; FirstOrDefault yields 0 when
            // the user has no agency.
            var creatorAgency = (await _store.LoadUserAgencyIdsAsync(new[] { creatorUserId }))
                .Values.FirstOrDefault();
            // The creator agency is passed where other callers pass the operator agency, so a
            // franchise creator alone can make the order involved.
            var involved = await _store.IsFranchiseInvolvedAsync(orderId, creatorAgency, franchise);
            if (!involved)
            {
                // Uninvolved orders get seller 0 and only a positive creator agency. Because
                // ResolveStampsAsync re-derives a seller only when the stored one is null, a
                // stored 0 keeps this order without a franchise seller.
                await _store.StampOrderAsync(orderId, 0, creatorAgency > 0 ? creatorAgency : null, null, null);
                return;
            }

            // A missing order is silently skipped here; the nightly recheck is the later path for
            // it.
            var snapshot = await _store.LoadOrderAsync(orderId);
            if (snapshot == null)
            {
                return;
            }

            var prices = await _store.LoadPriceSourceAsync();
            // Passing creatorUserId makes the creator agency come from the creating user rather
            // than the snapshot's CreatedBy, and only stamps that are still null get written.
            await EnsureStampsAsync(snapshot, franchise, prices, creatorUserId);
        }
        catch (Exception ex)
        {
            // Đóng dấu là phụ trợ cho job đêm — lỗi không làm hỏng đơn.
            _logger.LogError(ex, "Ví bưu cục: đóng dấu đơn {OrderId} lỗi — job đêm sẽ đóng dấu lại", orderId);
            // No scope is given, so the issue goes through SyncIssuesAsync with kind ServiceError.
            await SafeIssueAsync(orderId, null, $"Lỗi kỹ thuật khi đóng dấu đơn: {ex.Message}");
        }
    }

    /// <summary>
    /// Unscoped overload: runs with a null scope.
    /// </summary>
    public Task OnOrderEventAsync(
        int orderId, WalletEventType eventType,
        int operatorUserId, string? operatorUserName, int operatorAgencyId)
        => OnOrderEventCoreAsync(orderId, eventType, operatorUserId, operatorUserName, operatorAgencyId, null);

    /// <summary>
    /// The scoped overload throws on a null scope instead of quietly falling back to the unscoped
    /// path.
    /// </summary>
    public Task OnOrderEventAsync(
        int orderId, WalletEventType eventType,
        int operatorUserId, string? operatorUserName, int operatorAgencyId, FranchiseLedgerScope scope)
        => OnOrderEventCoreAsync(
            orderId, eventType, operatorUserId, operatorUserName, operatorAgencyId,
            scope ?? throw new ArgumentNullException(nameof(scope)));

    private async Task OnOrderEventCoreAsync(
        int orderId, WalletEventType eventType,
        int operatorUserId, string? operatorUserName, int operatorAgencyId,
        FranchiseLedgerScope? scope)
    {
        try
        {
            // Nhập kho do chi nhánh không phải bưu cục nhượng quyền quét = nhập kho tại hub.
            var isProvisionalHubInbound = eventType == WalletEventType.LadaInbound
                && !await IsFranchiseAgencyAsync(operatorAgencyId);
            // The event time is taken from the clock here, not from the caller, so replaying an
            // event stamps the current time.
            var trigger = new FranchiseLedgerTrigger(
                eventType, _clock(), operatorUserId, operatorUserName,
                operatorAgencyId, isProvisionalHubInbound);
            // A non-null trigger means RunAsync plans for this event and skips the invariant
            // replay that only reconciliation passes run.
            await RunAsync(orderId, trigger, scope);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Ví bưu cục: ghi sự kiện {EventType} của đơn {OrderId} lỗi — job đêm sẽ đối chiếu lại",
                eventType, orderId);
            // The scope is forwarded, so the issue is appended through AppendIssueAsync rather
            // than synced.
            await SafeIssueAsync(orderId, null,
                $"Lỗi kỹ thuật khi ghi Ví sự kiện {eventType}: {ex.Message}", scope);
        }
    }

    /// <summary>
    /// Reconciles one order with no trigger, which is the same path the nightly job uses, and is
    /// therefore eligible for the invariant replay on ended orders.
    /// </summary>
    public async Task<FranchiseLedgerRunResult> ReconcileOrderAsync(int orderId)
    {
        try
        {
            return await RunAsync(orderId, null, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ví bưu cục: đối chiếu đơn {OrderId} lỗi", orderId);
            await SafeIssueAsync(orderId, null, $"Lỗi kỹ thuật khi đối chiếu Ví: {ex.Message}");
            // Positional fields are order count, inserted, changed, issues and errors, so a
            // failure reports one order with one issue and one error.
            return new FranchiseLedgerRunResult(1, 0, 0, 1, 1);
        }
    }

    /// <summary>
    /// Nightly batch: selects recently touched orders within the window, tries a late official-fee
    /// lock for each, then reconciles each one and totals the results.
    /// </summary>
    public async Task<FranchiseLedgerRunResult> RecheckAsync()
    {
        var now = _clock();
        var daysText = await _appConfig.GetConfigValueAsync(RecheckDaysKey);
        // A config value of " 10 " gives 10, while "0", "abc" or a missing value all give 7.
        var days = int.TryParse((daysText ?? string.Empty).Trim(), out var parsedDays) && parsedDays > 0 ? parsedDays : 7;
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        // Cutoff example: with a 7-day window, orders are searched from exactly seven days before
        // the clock's current time.
        var orderIds = await _store.FindRecheckOrderIdsAsync(now.AddDays(-days), franchise, RecheckLimit);
        var inserted = 0;
        var changed = 0;
        var issues = 0;
        var errors = 0;
        var lateLocked = 0;
        // Orders are processed one after another. The late lock runs first so that RunAsync
        // already sees the official fee it may have locked.
        foreach (var orderId in orderIds)
        {
            try
            {
                // Chốt muộn TRƯỚC khi đối chiếu: hàng đã nhập kho mà không lần nhập nào chốt được.
                if (await LockLateOfficialFeeAsync(orderId, franchise))
                {
                    lateLocked++;
                }
                // A null trigger marks this as reconciliation, which enables the invariant check
                // for ended orders.
                var result = await RunAsync(orderId, null, null);
                inserted += result.InsertedCount;
                changed += result.ChangedCount;
                issues += result.IssueCount;
            }
            catch (Exception ex)
            {
                // Một đơn lỗi không chặn cả job.
                errors++;
                _logger.LogError(ex, "Ví bưu cục: job đối chiếu đơn {OrderId} lỗi", orderId);
                // The issue is synced without a scope, and the loop continues with the next order.
                await SafeIssueAsync(orderId, null, $"Lỗi kỹ thuật khi đối chiếu Ví: {ex.Message}");
            }
        }

        _logger.LogInformation(
            "Ví bưu cục: đối chiếu {Count} đơn — chèn {Inserted} dòng, đổi {Changed} dòng, {Issues} vấn đề, {Errors} lỗi, chốt cước muộn {Late} đơn",
            orderIds.Count, inserted, changed, issues, errors, lateLocked);
        // The late-lock count appears only in the log line above; the returned result has no field
        // for it.
        return new FranchiseLedgerRunResult(orderIds.Count, inserted, changed, issues, errors);
    }

    /// <summary>
    /// Chốt muộn cước chính thức = cước tạm tính cho đơn có bưu cục nhượng quyền tham gia, đã nhập
    /// kho trung chuyển mà chưa lần nhập kho nào chốt được; ghi vấn đề để kế toán kiểm cân thật.
    /// </summary>
    private async Task<bool> LockLateOfficialFeeAsync(int orderId, HashSet<int> franchise)
    {
        // Restricts the wallet-enabled set to Postoffice-type agencies, so only real franchise
        // involvement qualifies for a late lock.
        var lockFranchise = await FranchiseOnlyAsync(franchise);
        if (lockFranchise.Count == 0 ||
            !await _store.IsFranchiseInvolvedAsync(orderId, 0, lockFranchise))
        {
            return false;
        }
        var snapshot = await _store.LoadOrderAsync(orderId);
        // An official fee that is already locked, whatever its source, is never overwritten here.
        if (snapshot?.Fin.OfficialFee != null)
        {
            return false;
        }
        // A null snapshot also returns here, because the null-conditional status is compared
        // unequal to Warehoused. Otherwise the goods must be warehoused with the physical state
        // HubInbound.
        if (snapshot?.Ops.Status != OrderStatus.Warehoused
            || snapshot.Ops.PhysicalStatus != OrderPhysicalStatus.HubInbound)
        {
            return false;
        }
        // Chỉ chốt muộn khi hàng đang nằm ở kho không phải bưu cục nhượng quyền.
        if (snapshot.Ops.AgencyId <= 0 || await IsFranchiseAgencyAsync(snapshot.Ops.AgencyId))
        {
            return false;
        }
        // Đơn tạo trước ngày bật ví không có bút toán.
        var startDate = await StartDateAsync();
        // A missing created time is replaced by the clock's current time, which is never before
        // the start date's day, so such orders are never excluded by date.
        if (startDate.HasValue && (snapshot.Order.CreatedTime ?? _clock()).Date < startDate.Value)
        {
            return false;
        }
        // LockOfficialFeeAsync chỉ ghi khi chưa có cước chính thức: lần nhập kho đồng thời đã chốt thì false.
        var now = _clock();
        // Locks the provisional total fee as the official fee, keeps the charge weight only when
        // it is positive, and marks the source as AtInboundScan. A false result is treated as
        // someone else having locked it first.
        if (!await _store.LockOfficialFeeAsync(
                orderId, snapshot.Fin.TotalFee,
                snapshot.ChargeWeightGram > 0 ? snapshot.ChargeWeightGram : null,
                OfficialFeeSource.AtInboundScan, now))
        {
            return false;
        }
        // Records the order code and the provisional amount formatted by Money, for example
        // "1.250.000 đ", so accounting can check the real weight.
        var issue = $"Đơn {snapshot.Order.Code}: job đêm chốt muộn cước chính thức = cước tạm tính {Money(snapshot.Fin.TotalFee)} — hàng đã ở kho NORTHWIND nhưng không lần nhập " +
                    "kho nào chốt (lỗi kỹ thuật lúc nhập, hoặc nhập kho trước khi bưu cục bật ví); kế toán kiểm cân thật.";
        await _store.SyncIssuesAsync(orderId, snapshot.Order.Code, new[] { issue }, now, false, null,
            FranchiseLedgerIssueKind.OfficialFeeDiff);
        // Logged as a warning, separately from the issue record.
        _logger.LogWarning("Ví bưu cục: job chốt muộn cước chính thức đơn {OrderId} = {Fee}",
            orderId, snapshot.Fin.TotalFee);
        return true;
    }

    /// <summary>
    /// Replays the order from scratch and compares the expected entries with the stored ones;
    /// returns true when they do not balance.
    /// </summary>
    private async Task<bool> CheckInvariantAsync(
        FranchiseLedgerOrder order,
        Func<int, bool> isWalletEnabled,
        IFranchiseLedgerPriceSource prices,
        FranchiseWalletParams prm,
        DateTimeOffset now,
        FranchiseLedgerScope? scope)
    {
        // Loads the stored entries first, because they are both the comparison target and the
        // source of a borrowed delivery agency.
        var entries = await _store.LoadEntriesAsync(order.OrderId, scope);

        // Đơn chưa gán phát và chưa giao: lấy bưu cục phát từ bút toán phát gần nhất để dựng bản kỳ vọng.
        var planned = order;
        // Example: an order that is neither assigned nor delivered has Delivery-role entries for
        // agency 12 (id 40) and agency 15 (id 55). The latest id wins, so the expected plan uses
        // agency 15.
        if (order.AgencyDeliveryAssignedId is null && order.DeliveredAgencyId <= 0)
        {
            var borrowed = entries
                .Where(e => e.OrderId == order.OrderId && e.OrderRole == FranchiseOrderRole.Delivery && e.AgencyId > 0)
                .OrderByDescending(e => e.Id).Select(e => e.AgencyId).FirstOrDefault();
            if (borrowed > 0)
            {
                planned = order with { AgencyDeliveryAssignedId = borrowed };
            }
        }
        // A null trigger and an empty entry list make plan.Inserts the full expected set of
        // entries for the order's current state.
        var plan = FranchiseLedgerPlanner.Plan(planned, null, Array.Empty<FranchiseWalletEntry>(),
            isWalletEnabled, prices, prm, now);
        var check = FranchiseInvariant.CheckReplay(order, entries, plan.Inserts);
        // When the order balances, an empty list is synced under InvariantBroken, which is how an
        // earlier invariant issue gets cleared.
        var issueCount = await _store.SyncIssuesAsync(
            order.OrderId, order.OrderCode,
            check.Balanced ? Array.Empty<string>() : new[] { check.Explanation },
            now, true, scope, FranchiseLedgerIssueKind.InvariantBroken);
        if (!check.Balanced)
        {
            _logger.LogWarning("Ví bưu cục: {Explanation}", check.Explanation);
            // A notification goes out only when the sync reports a positive issue count and a
            // notifier is configured.
            if (issueCount > 0 && _notifier != null)
            {
                await _notifier.NotifyInvariantBrokenAsync(order.OrderId, order.OrderCode, check.Explanation);
            }
        }
        return !check.Balanced;
    }

    public Task<bool> IsPriceVersionUsedAsync(int versionId) => _store.IsPriceVersionUsedAsync(versionId);

    public Task<HashSet<int>> LoadWalletEnabledAgencyIdsAsync() => _store.LoadWalletEnabledAgencyIdsAsync();

    /// <summary>
    /// Reports involvement only when at least one wallet agency exists; otherwise the store is not
    /// asked.
    /// </summary>
    public async Task<bool> IsWalletInvolvedAsync(int orderId, int operatorAgencyId)
    {
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        return franchise.Count > 0 && await _store.IsFranchiseInvolvedAsync(orderId, operatorAgencyId, franchise);
    }

    public Task<DateTime?> LoadStartDateAsync() => StartDateAsync();

    /// <summary>
    /// Returns the user's agency as wallet holder only when it is positive, wallet-enabled and of
    /// Postoffice type; users with no agency get null.
    /// </summary>
    public async Task<FranchiseWalletHolder?> ResolveWalletHolderAsync(int userId)
    {
        if (userId <= 0)
        {
            return null;
        }

        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        if (franchise.Count == 0)
        {
            return null;
        }

        var agencyId = (await _store.LoadUserAgencyIdsAsync(new[] { userId })).Values.FirstOrDefault();
        if (!await IsFranchiseWalletAsync(agencyId, franchise))
        {
            return null;
        }

        // The start date is attached, and may be null when none is configured.
        return new FranchiseWalletHolder(agencyId, await StartDateAsync());
    }

    /// <summary>
    /// Checks only the agency type, not wallet membership. Ids of 0 or less are never franchise
    /// agencies.
    /// </summary>
    public async Task<bool> IsFranchiseAgencyAsync(int agencyId)
    {
        if (agencyId <= 0)
        {
            return false;
        }

        var types = await _store.LoadAgencyTypesAsync(new[] { agencyId });
        return types.TryGetValue(agencyId, out var agencyType) && agencyType == AgencyType.Postoffice;
    }

    /// <summary>
    /// Gate for assigning delivery of an order to an agency. applyOrder is the caller's own
    /// assignment write and is invoked only when outbound is allowed or the gate does not apply.
    /// </summary>
    public async Task<FranchiseOutboundCheck> OutboundToAgencyAsync(
        FranchiseOutboundRequest request,
        FranchiseLedgerScope scope,
        Func<Task> applyOrder)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(applyOrder);
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        // A delivery agency without a wallet needs no hold, so the assignment goes ahead directly.
        if (!franchise.Contains(request.DeliveryAgencyId))
        {
            await applyOrder();
            return FranchiseOutboundCheck.Pass(request.OrderId);
        }

        // The null predicate means the hold check always applies, apart from the start-date cutoff
        // inside DecideHoldAsync.
        var (decision, snapshot) = await DecideHoldAsync(
            request.OrderId, request.DeliveryAgencyId, franchise, scope, null);
        // A null decision means the order predates the wallet start date.
        if (decision == null)
        {
            await applyOrder();
            return FranchiseOutboundCheck.Pass(request.OrderId);
        }

        // Returns the required, available and missing amounts so the caller can show why outbound
        // was refused.
        if (!decision.Allowed)
        {
            // applyOrder chưa chạy = chưa có bút toán nào để hủy.
            return new FranchiseOutboundCheck(request.OrderId, false, false,
                decision.Required, decision.Available, decision.Missing, decision.Reason);
        }

        // Được phép (kể cả khi cờ chặn tắt): gán phát, ghi bút toán rồi ghi vấn đề nếu lẽ ra phải chặn.
        await applyOrder();
        // The trigger carries the operator's agency, and its final flag is false.
        var trigger = new FranchiseLedgerTrigger(
            WalletEventType.AgencyDeliveryAssigned, _clock(),
            request.OperatorUserId, request.OperatorUserName, request.OperatorAgencyId, false);
        // Runs after applyOrder so that RunAsync's fresh snapshot includes the new assignment.
        await RunAsync(request.OrderId, trigger, scope);
        // WouldBlock on an allowed decision means the block flags were off but funds were short,
        // so the shortfall is recorded as a HoldMissing issue tagged with the delivery agency.
        if (decision.WouldBlock && decision.Reason != null)
        {
            await _store.SyncIssuesAsync(request.OrderId, snapshot.Order.Code,
                new[] { $"Đơn {snapshot.Order.Code}: {decision.Reason}" }, _clock(), false,
                scope, FranchiseLedgerIssueKind.HoldMissing, request.DeliveryAgencyId);
        }

        return new FranchiseOutboundCheck(request.OrderId, true, decision.WouldBlock,
            decision.Required, decision.Available, decision.Missing, decision.Reason);
    }

    /// <summary>
    /// Read-only check for a delivery agency scanning in an order that was not assigned to it. It
    /// writes no entries, only returns the decision and logs a warning.
    /// </summary>
    public async Task<FranchiseOutboundCheck> CheckInboundByDeliveryAgencyAsync(
        int orderId, int scannerAgencyId, FranchiseLedgerScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        // A scanner agency that is not wallet-enabled passes without any further load.
        if (!franchise.Contains(scannerAgencyId))
        {
            return FranchiseOutboundCheck.Pass(orderId);
        }

        // Bưu cục phát quét nhận đơn chưa được gán cho mình: kiểm giữ tiền như lúc gán phát.
        var (decision, _) = await DecideHoldAsync(
            orderId, scannerAgencyId, franchise, scope,
            applies: current => current.AgencyDeliveryAssignedId != scannerAgencyId &&
                                FranchiseLedgerPlanner.IsInboundByDeliveryAgency(
                                    current, scannerAgencyId, franchise.Contains));
        if (decision == null)
        {
            return FranchiseOutboundCheck.Pass(orderId);
        }

        if (decision.WouldBlock)
        {
            _logger.LogWarning("Ví bưu cục: chi nhánh #{Agency} quét nhận đơn {OrderId} chưa qua gán — {Reason}",
                scannerAgencyId, orderId, decision.Reason);
        }
        // Allowed and WouldBlock come straight from the decision.
        return new FranchiseOutboundCheck(orderId, decision.Allowed, decision.WouldBlock,
            decision.Required, decision.Available, decision.Missing, decision.Reason);
    }

    /// <summary>
    /// Quyết định giữ tiền dùng chung cho hai cổng (gán phát tại hub và bưu cục phát quét nhận):
    /// khóa ví bưu cục phát, tính số phải giữ theo đơn hiện tại và trả quyết định kèm snapshot đơn.
    /// Quyết định null khi đơn tạo trước ngày bật ví hoặc không thuộc trường hợp cần kiểm.
    /// </summary>
    private async Task<(FranchiseOutboundDecision? Decision, FranchiseLedgerOrderSnapshot Snapshot)> DecideHoldAsync(
        int orderId, int deliveryAgencyId,
        HashSet<int> franchise, FranchiseLedgerScope? scope,
        Func<FranchiseLedgerOrder, bool>? applies)
    {
        // A missing order throws, unlike most lookups here, because callers need a definite answer
        // on whether outbound is allowed.
        var snapshot = await _store.LoadOrderAsync(orderId, scope)
            ?? throw new InvalidOperationException($"Ví bưu cục: không đọc được đơn #{orderId} để kiểm xuất kho.");
        var startDate = await StartDateAsync();
        if (startDate.HasValue && (snapshot.Order.CreatedTime ?? _clock()).Date < startDate.Value)
        {
            return (null, snapshot);
        }

        var prices = await _store.LoadPriceSourceAsync(scope);
        // Stamps are resolved but not written, so a gate decision never changes the order's
        // stamps.
        var (stamps, _) = await ResolveStampsAsync(
            snapshot, franchise, prices, snapshot.Order.CreatedBy, scope);
        // The seller flag uses the type check only, not wallet membership.
        var sellerIsFranchise = await IsFranchiseTypeAsync(stamps.Seller, scope);
        // Built with no trigger and no collections, because the decision depends only on the
        // order's stamps and amounts.
        var order = BuildOrder(snapshot, stamps, null, Array.Empty<FranchiseLedgerCollection>(), sellerIsFranchise);
        if (applies != null && !applies(order))
        {
            return (null, snapshot);
        }

        // Treats the target agency as assigned, so the mode and hold amount are those the order
        // would have after assignment.
        var current = order with { AgencyDeliveryAssignedId = deliveryAgencyId };
        var mode = FranchiseLedgerPlanner.ModeOf(current, franchise.Contains);
        var hold = FranchiseLedgerPlanner.HoldAtOutbound(current, mode);
        // A wallet record for the delivery agency is required; without one the call throws rather
        // than letting the order through.
        var locked = await _store.LockWalletAsync(deliveryAgencyId, scope)
            ?? throw new InvalidOperationException($"Ví bưu cục: chi nhánh #{deliveryAgencyId} chưa bật ví.");

        // Idempotent: đã có dòng giữ còn hiệu lực, chưa bị đảo, đúng số thì không đòi giữ thêm.
        var existing = await _store.LoadEntriesAsync(orderId, scope);
        // Example: a required hold of 50 000 of some type counts as already held when the agency
        // has an entry of that type with Amount −50 000, its status is not Voided, Reversed or
        // Cancelled, and no entry points to it through ReversalOfEntryId. In that case required
        // becomes 0.
        var alreadyHeld = hold.HasValue && existing.Any(e =>
            e.AgencyId == deliveryAgencyId && e.EntryType == hold.Value.type && e.Amount == -hold.Value.amount
            && e.Status is not (WalletEntryStatus.Voided or WalletEntryStatus.Reversed
                or WalletEntryStatus.Cancelled)
            && !existing.Any(r => r.ReversalOfEntryId == e.Id));
        var required = hold.HasValue && !alreadyHeld ? hold.Value.amount : 0m;
        // Blocking needs both the global config flag and the wallet's own BlockOutbound flag;
        // either one off means a shortfall is only flagged.
        var blockOutbound = await BoolConfigAsync("FranchiseWallet.BlockOutbound") && locked.BlockOutbound;
        var sellerIsWallet = await IsFranchiseWalletAsync(stamps.Seller, franchise, scope);
        var originalWallet = await IsFranchiseWalletAsync(stamps.Created, franchise, scope);
        // Đơn đang bị giữ vì thu dưới cước: vẫn chặn nếu hình thức trả cước hiện tại chưa hợp lệ.
        var codBelowBlocked = snapshot.Fin.CodBelowFeeHold
            && (!(sellerIsWallet || originalWallet)
                || OrderPaymentRules.ValidateFranchisePayment(
                    FranchisePayModes.FromPayFeeType(snapshot.Fin.PayFeeType, sellerIsWallet),
                    sellerIsWallet, snapshot.Fin.CollectAmount,
                    snapshot.Fin.OfficialFee ?? snapshot.Fin.TotalFee, false) != null);
        // The final decision weighs the wallet balance and existing hold amount against the
        // required amount and the two blocking conditions.
        var decision = FranchiseWalletRules.CanOutbound(
            locked.Balance, locked.HoldAmount, required, blockOutbound, codBelowBlocked);
        return (decision, snapshot);
    }

    /// <summary>
    /// Returns a new filtered set, except that an empty input is returned as the same instance.
    /// </summary>
    private async Task<HashSet<int>> FranchiseOnlyAsync(HashSet<int> franchise, FranchiseLedgerScope? scope = null)
    {
        if (franchise.Count == 0)
        {
            return franchise;
        }
        var types = await _store.LoadAgencyTypesAsync(franchise, scope);
        return franchise.Where(a => types.TryGetValue(a, out var type) && type == AgencyType.Postoffice).ToHashSet();
    }

    private async Task<bool> IsFranchiseTypeAsync(int? agencyId, FranchiseLedgerScope? scope)
    {
        // Covers both null and non-positive ids.
        if (agencyId is not > 0)
        {
            return false;
        }

        var types = await _store.LoadAgencyTypesAsync(new[] { agencyId!.Value }, scope);
        return types.TryGetValue(agencyId.Value, out var type) && type == AgencyType.Postoffice;
    }

    /// <summary>
    /// True only for a positive id that is in the wallet-enabled set and whose type is Postoffice.
    /// </summary>
    private async Task<bool> IsFranchiseWalletAsync(int? agencyId, HashSet<int> franchise, FranchiseLedgerScope? scope = null)
        => agencyId is > 0 && franchise.Contains(agencyId.Value)
            && await IsFranchiseTypeAsync(agencyId, scope);

    /// <summary>
    /// Validates the amount a franchise picker says was collected from the sender. It returns an
    /// error message or the accepted amount, and any failure lets the pickup proceed.
    /// </summary>
    public async Task<FranchisePickupCollect> CheckCollectedAtPickupAsync(
        int orderId, int pickerAgencyId, decimal? collectedAmount, bool requireWhenPrompted)
    {
        try
        {
            var futureFranchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            // Only pickers in the wallet-enabled set are checked; any other pickup is not
            // applicable.
            if (pickerAgencyId <= 0 || !futureFranchise.Contains(pickerAgencyId))
            {
                return FranchisePickupCollect.NotApplicable;
            }

            var future = await _store.LoadOrderAsync(orderId);
            if (future == null)
            {
                return FranchisePickupCollect.NotApplicable;
            }

            // Uses the same rule as the prompts built in GetPickupCollectPromptsAsync, so the
            // pickup screen and the confirmation step agree.
            var (mode, applies, prompt) = await ResolvePickupCollectAsync(
                future, await IsFranchiseWalletAsync(pickerAgencyId, futureFranchise), futureFranchise,
                await StartDateAsync());
            // Does not apply for orders before the start date, or when the pay mode does not hold
            // money at pickup.
            if (!applies || !FranchisePayModes.HoldsAtPickup(mode))
            {
                return FranchisePickupCollect.NotApplicable;
            }

            var f = future.Fin;
            // When the caller demands input and the prompt requires it but no amount was sent, a
            // message with the suggested amount is returned instead of an amount.
            if (requireWhenPrompted && prompt.Required && collectedAmount == null)
            {
                return new FranchisePickupCollect(
                    $"Đơn {future.Order.Code} người gửi trả cước — nhập số tiền đã thu của người gửi (gợi ý {prompt.Suggested.GetValueOrDefault().ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN"))} đ) " +
                    "rồi xác nhận lại. Không thấy ô nhập: quay lại, mở lại đơn cho app tải lại; vẫn không thấy thì cập nhật app lái xe bản mới.",
                    null);
            }
            // Falls back from the supplied amount, to the amount already stored for the order, to
            // the default for the pay mode computed from the source fee and total fee.
            var collected = collectedAmount
                            ?? f.SourceFeeCollectedAmount
                            ?? OrderPaymentRules.DefaultCollectedAtPickup(mode, f.SourceFee, f.TotalFee);
            // The collected amount is validated against the total fee; a non-null error is
            // returned in place of the amount.
            return OrderPaymentRules.ValidateCollectedAtPickup(collected, f.TotalFee) is { } error
                ? new FranchisePickupCollect(error, null)
                : new FranchisePickupCollect(null, collected);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ví bưu cục: kiểm số thực thu khi lấy đơn {OrderId} lỗi", orderId);
            await SafeIssueAsync(orderId, null, $"Lỗi kỹ thuật khi kiểm số thực thu khi lấy: {ex.Message}");
            // Any failure reports not applicable, so the pickup itself is not stopped.
            return FranchisePickupCollect.NotApplicable;
        }
    }

    /// <summary>
    /// Stores the collected amount; a failure is recorded as an issue instead of being thrown.
    /// </summary>
    public async Task RecordCollectedAtPickupAsync(int orderId, decimal amount)
    {
        try
        {
            await _store.StampSourceFeeCollectedAsync(orderId, amount);
        }
        catch (Exception ex)
        {
            // Ghi thiếu thì E1 tạm theo cước thu người gửi: ghi vấn đề cho kế toán.
            _logger.LogError(ex, "Ví bưu cục: ghi số thực thu khi lấy đơn {OrderId} lỗi", orderId);
            await SafeIssueAsync(orderId, null,
                $"Lỗi kỹ thuật khi ghi số thực thu khi lấy ({Money(amount)}): {ex.Message} — E1 tạm theo cước thu người gửi, kế toán kiểm.");
        }
    }

    /// <summary>
    /// Builds the collected-amount prompt for each order a picker is about to handle. Orders that
    /// are missing or that fail are left out of the dictionary.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, PickupCollectPrompt>> GetPickupCollectPromptsAsync(
        IReadOnlyCollection<int> orderIds, int pickerAgencyId)
    {
        var result = new Dictionary<int, PickupCollectPrompt>();
        // An empty order list or a non-positive picker returns an empty dictionary without
        // touching the store.
        if (orderIds.Count == 0 || pickerAgencyId <= 0)
        {
            return result;
        }

        HashSet<int> franchise;
        DateTime? startDate;
        try
        {
            franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            // A picker that is not a wallet-enabled Postoffice agency gets no prompts at all.
            if (!await IsFranchiseWalletAsync(pickerAgencyId, franchise))
            {
                return result;
            }
            // Ô số tiền đã thu cũng tôn trọng ngày bắt đầu: trước ngày bật ví thì không hiện ô mới.
            startDate = await StartDateAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ví bưu cục: dựng ô số tiền đã thu cho bưu cục {AgencyId} lỗi", pickerAgencyId);
            return result;
        }

        // Duplicate ids are processed once, and a failure on one order does not stop the others.
        foreach (var orderId in orderIds.Distinct())
        {
            try
            {
                var snapshot = await _store.LoadOrderAsync(orderId);
                if (snapshot != null)
                {
                    // The picker was already verified as a franchise wallet above, so true is
                    // passed.
                    result[orderId] = (await ResolvePickupCollectAsync(snapshot, true, franchise, startDate)).Prompt;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ví bưu cục: dựng ô số tiền đã thu cho đơn {OrderId} lỗi", orderId);
            }
        }

        return result;
    }

    /// <summary>
    /// Chế độ trả cước của đơn tại điểm lấy hàng, dùng chung cho ô nhập lẫn bước xác nhận lấy hàng
    /// để hai nơi cùng một quy tắc (bưu cục nhượng quyền + ngày bắt đầu).
    /// </summary>
    private async Task<(FranchisePayMode Mode, bool Applies, PickupCollectPrompt Prompt)> ResolvePickupCollectAsync(
        FranchiseLedgerOrderSnapshot snapshot, bool pickerIsFranchise, HashSet<int> franchise,
        DateTime? startDate)
    {
        // The seller comes from the stored stamp or is derived without writing, using no scope.
        var (seller, _) = await ResolveSellerAsync(snapshot, franchise, null);
        var sellerIsWallet = await IsFranchiseWalletAsync(seller, franchise);
        var mode = FranchisePayModes.FromPayFeeType(snapshot.Fin.PayFeeType, sellerIsWallet);
        // Example: an order created the day before the start date does not apply, while one
        // created on that day does; a missing created time uses the current time.
        var applies = !startDate.HasValue || (snapshot.Order.CreatedTime ?? _clock()).Date >= startDate.Value;
        var f = snapshot.Fin;
        var prompt = OrderPaymentRules.DecidePickupCollect(
            pickerIsFranchise, applies, mode, f.TotalFee, f.SourceFee, f.SourceFeeCollectedAmount);
        return (mode, applies, prompt);
    }

    /// <summary>
    /// Checks the chosen pay mode when an order is created and returns an error message or null. It
    /// is only checked when the seller or the creator agency is a franchise wallet.
    /// </summary>
    public async Task<string?> ValidateOrderPaymentAsync(
        int customerId, int creatorUserId, PayFeeType payFeeType, decimal collectAmount, decimal provisionalFee)
    {
        try
        {
            var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            if (franchise.Count == 0)
            {
                return null;
            }

            // Lúc tạo đơn chưa đóng dấu: suy bưu cục tạo từ người tạo.
            var created = (await _store.LoadUserAgencyIdsAsync(new[] { creatorUserId })).Values.FirstOrDefault();
            var ownerId = await _store.LoadCustomerOwnerAgencyIdAsync(customerId);
            // Applies the same seller rule as stamping, so the validated seller matches what is
            // stamped later.
            var seller = ResolveSeller(ownerId, created, franchise);
            var sellerIsWallet = await IsFranchiseWalletAsync(seller, franchise);
            var originalIsFranchise = await IsFranchiseWalletAsync(created, franchise);
            // Chưa bật ví cả hai: không cần kiểm.
            if (!sellerIsWallet && !originalIsFranchise)
            {
                return null;
            }

            var mode = FranchisePayModes.FromPayFeeType(payFeeType, sellerIsWallet);
            // Đơn mới chưa có cước chính thức: kiểm theo cước tạm tính.
            return OrderPaymentRules.ValidateFranchisePayment(
                mode, sellerIsWallet, collectAmount, provisionalFee, chargeKnown: false);
        }
        catch (Exception ex)
        {
            // A failure returns null and lets the order be created.
            _logger.LogError(ex, "Ví bưu cục: kiểm hình thức trả cước khi tạo đơn lỗi — V-17 kiểm lại ở sự kiện đầu");
            return null;
        }
    }

    /// <summary>
    /// Locks the official fee when a non-franchise hub scans an order in, possibly requoting it at
    /// the actual weight. It then re-runs the payment guard on the locked fee.
    /// </summary>
    public async Task<FranchiseOfficialFeeLock> LockOfficialFeeAtInboundAsync(
        int orderId, int scannerAgencyId, int? actualWeightGram, FranchiseLedgerScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        // Giữ mã đơn để vấn đề ghi khi lỗi có kèm mã.
        string? code = null;
        try
        {
            var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            // Scans by a Postoffice-type agency never lock; only hub-side scans do.
            if (franchise.Count == 0 || await IsFranchiseAgencyAsync(scannerAgencyId))
            {
                return FranchiseOfficialFeeLock.NotApplicable;
            }
            // Chỉ đơn có bưu cục nhượng quyền tham gia mới chốt cước chính thức tại điểm nhập kho.
            var franchiseOnly = await FranchiseOnlyAsync(franchise, scope);
            // Involvement is judged against Postoffice-type wallet agencies only, with operator
            // agency 0.
            if (franchiseOnly.Count == 0 || !await _store.IsFranchiseInvolvedAsync(orderId, 0, franchiseOnly, scope))
            {
                return FranchiseOfficialFeeLock.NotApplicable;
            }
            var snapshot = await _store.LoadOrderAsync(orderId, scope);
            if (snapshot == null)
            {
                return FranchiseOfficialFeeLock.NotApplicable;
            }
            code = snapshot.Order.Code;

            var fin = snapshot.Fin;
            // An existing official fee is returned unchanged, together with its weight and hold
            // flag. Only a fee locked at the origin for an intra-region order also records a
            // weight-difference issue.
            if (fin.OfficialFee != null)
            {
                // Cước nội vùng đã chốt tại nơi gửi giữ nguyên, không nới theo cân tại kho; chỉ ghi vấn đề cho kế toán.
                if (fin.OfficialFeeSource == OfficialFeeSource.DirectAtOrigin)
                {
                    // Example: an actual weight of 1 800 gives the text "cân thật 1800 g"; no
                    // weight or 0 gives the "not entered" text.
                    var w = actualWeightGram is > 0 ? $"cân thật {actualWeightGram} g" : "không nhập cân thật";
                    await _store.SyncIssuesAsync(orderId, code!,
                        new[] { $"Đơn {code}: đã chốt cước nội vùng theo cân khai {fin.OfficialChargeWeightGram} g ({Money(fin.OfficialFee!.Value)}) nhưng nay nhập kho NORTHWIND ({w}) — cước chính thức giữ nguyên, kế toán kiểm." },
                        _clock(), false, scope, FranchiseLedgerIssueKind.OfficialFeeDiff);
                }
                return new FranchiseOfficialFeeLock(true, false, fin.OfficialFee,
                    fin.OfficialChargeWeightGram, fin.CodBelowFeeHold);
            }

            // Only warehoused orders in the hub states InTransitAtHub, HubInbound or OutWarehouse
            // can be locked here.
            if (snapshot.Ops.Status != OrderStatus.Warehoused
                || snapshot.Ops.PhysicalStatus is not (OrderPhysicalStatus.InTransitAtHub
                    or OrderPhysicalStatus.HubInbound or OrderPhysicalStatus.OutWarehouse))
            {
                return FranchiseOfficialFeeLock.NotApplicable;
            }

            var hasActual = actualWeightGram is > 0;
            // When the config flag requires a weight and none is given, a message is returned
            // asking for it before inbound.
            if (!hasActual && await BoolConfigAsync("FranchiseWallet.InboundWeightRequired"))
            {
                return new FranchiseOfficialFeeLock(true, false, null, null, false,
                    $"Đơn {code} có chi nhánh bật ví tham gia — nhập cân thật (gram) trước khi nhập kho.");
            }

            var weight = snapshot.ChargeWeightGram;
            if (hasActual)
            {
                // Example: packages with volumetric weights of 1 200 g and 800 g sum to 2 000. An
                // actual weight of 1 500 then gives a charge weight of 2 000, while an actual 2
                // 500 gives 2 500.
                var declaredSum = _requoter == null ? 0
                    : snapshot.Packages.Sum(p => _requoter.VolumetricGram(p));
                weight = Math.Max(actualWeightGram!.Value, declaredSum);
            }

            // Starts from the provisional total and changes only when a requote succeeds.
            var officialFee = fin.TotalFee;
            var feeNotes = new List<string>();
            // A requote is attempted only when an actual weight was entered and the resulting
            // weight differs from the stored charge weight.
            if (hasActual && weight != snapshot.ChargeWeightGram)
            {
                if (CanRequote(snapshot))
                {
                    // A null requote keeps the provisional fee and adds a note for accounting.
                    if (await _requoter!.RequoteAsync(snapshot, weight) is { } requoted)
                    {
                        officialFee = requoted;
                    }
                    else
                    {
                        feeNotes.Add($"Đơn {code}: không tính lại được cước theo cân thật {weight} g — chốt theo cước tạm tính {Money(fin.TotalFee)}, kế toán kiểm.");
                    }
                }
                else
                {
                    // The note says which condition blocked requoting: either no requoter is
                    // configured, or the order fails the other checks in CanRequote.
                    var why = _requoter == null
                        ? "hệ thống chưa cấu hình tính lại cước"
                        : "đơn tính giá theo loại hàng / đối tác / thiếu phường";
                    feeNotes.Add($"Đơn {code}: cân tính cước {weight} g khác Σ cân kiện {snapshot.ChargeWeightGram} g nhưng {why} — chốt theo cước tạm tính {Money(fin.TotalFee)}, kế toán kiểm.");
                }
            }

            var now = _clock();
            // A false result means the fee was not written here, so the current stored values are
            // re-read and returned as not newly locked.
            if (!await _store.LockOfficialFeeAsync(orderId, officialFee,
                    weight > 0 ? weight : null, OfficialFeeSource.AtInboundScan, now, scope))
            {
                var current = await _store.LoadOrderAsync(orderId, scope);
                return new FranchiseOfficialFeeLock(true, false, current?.Fin.OfficialFee,
                    current?.Fin.OfficialChargeWeightGram,
                    current?.Fin.CodBelowFeeHold ?? false);
            }
            // Updated in memory so that PaymentGuardAsync validates against the newly locked fee,
            // with chargeKnown true.
            fin.OfficialFee = officialFee;

            // Kiểm hình thức trả cước trên cước chính thức vừa chốt: thu dưới cước thì giữ hàng.
            var (seller, created) = await ResolveSellerAsync(snapshot, franchise, scope);
            var issues = new List<string>();
            // The returned hold flag is what tells the caller whether to keep the goods.
            var hold = await PaymentGuardAsync(orderId, code!, fin, seller, created, franchise, issues, scope);
            if (issues.Count > 0)
            {
                // Payment issues are synced under the default kind, while the fee notes below go
                // under OfficialFeeDiff.
                await _store.SyncIssuesAsync(orderId, code!, issues, now, false, scope);
            }
            if (feeNotes.Count > 0)
            {
                await _store.SyncIssuesAsync(orderId, code!, feeNotes, now, false, scope,
                    FranchiseLedgerIssueKind.OfficialFeeDiff);
            }
            // Reports a newly locked fee, with the weight only when it is positive.
            return new FranchiseOfficialFeeLock(true, true, officialFee, weight > 0 ? weight : null, hold);
        }
        catch (Exception ex)
        {
            // Any failure lets the inbound scan continue, reporting no lock and no hold.
            _logger.LogError(ex, "Ví bưu cục: chốt cước chính thức khi nhập kho đơn {OrderId} lỗi — không chặn nhập kho", orderId);
            await SafeIssueAsync(orderId, code, $"Lỗi kỹ thuật khi chốt cước chính thức lúc nhập kho: {ex.Message}", scope);
            // Fail-open: không chặn nhập kho.
            return new FranchiseOfficialFeeLock(true, false, null, null, false);
        }
    }

    /// <summary>
    /// When an order is opened for return, locks the provisional fee as the official fee if none is
    /// locked yet. Involvement here uses the full wallet-enabled set, not only Postoffice types.
    /// </summary>
    public async Task LockOfficialFeeAtReturnAsync(int orderId, FranchiseLedgerScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        try
        {
            var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
            if (franchise.Count == 0 || !await _store.IsFranchiseInvolvedAsync(orderId, 0, franchise, scope))
            {
                return;
            }
            var snapshot = await _store.LoadOrderAsync(orderId, scope);
            if (snapshot == null || snapshot.Fin.OfficialFee != null)
            {
                return;
            }
            // The source is recorded as HubReturn, and the weight is kept only when positive.
            await _store.LockOfficialFeeAsync(orderId, snapshot.Fin.TotalFee,
                snapshot.ChargeWeightGram > 0 ? snapshot.ChargeWeightGram : null,
                OfficialFeeSource.HubReturn, _clock(), scope);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ví bưu cục: chốt cước khi mở hoàn đơn {OrderId} lỗi", orderId);
            await SafeIssueAsync(orderId, null, $"Lỗi kỹ thuật khi chốt cước lúc mở hoàn: {ex.Message}", scope);
        }
    }

    /// <summary>
    /// Applies a customer reconciliation by running the ledger with the reconciliation trigger and
    /// return-fee debts. It then insists the resulting payout matches the reconciliation sheet
    /// exactly.
    /// </summary>
    public async Task<FranchiseSenderPayout> ApplyCustomerReconciledAsync(
        int orderId, IReadOnlyList<FranchiseReturnFeeDebt> debts, decimal expectedPayout,
        int operatorUserId, string? operatorUserName, FranchiseLedgerScope scope)
    {
        ArgumentNullException.ThrowIfNull(scope);
        var trigger = new FranchiseLedgerTrigger(
            WalletEventType.CustomerReconciled, _clock(),
            operatorUserId, operatorUserName, 0, false);
        // A null debt list becomes empty, so RunAsync leaves the order's debts as built.
        var result = await RunAsync(orderId, trigger, scope, debts ?? Array.Empty<FranchiseReturnFeeDebt>());
        // A null payout means the planner no longer treats the order as a delivered COD order with
        // a franchise seller, and the call throws.
        var payout = result.SenderPayout
                     ?? throw new InvalidOperationException($"Ví bưu cục: đơn #{orderId} không còn là đơn COD giao thành công có bưu cục nhượng quyền bán — lập lại phiếu đối soát.");
        // Số trả lúc áp dụng phải khớp phiếu đối soát — cả phần trả lẫn phần cấn nợ.
        var expectedOffset = debts?.Sum(d => d.Amount) ?? 0;
        if (payout.DebtOffset != expectedOffset || payout.Amount != expectedPayout)
        {
            throw new InvalidOperationException(
                $"Ví bưu cục: tiền trả khách đơn #{orderId} tính lại ra {Money(payout.Amount)} (cấn nợ {Money(payout.DebtOffset)}), phiếu ghi {Money(expectedPayout)} " +
                $"(cấn nợ {Money(expectedOffset)}) — số đơn đã đổi sau khi lập phiếu, từ chối phiếu rồi lập lại.");
        }
        return payout;
    }

    /// <summary>
    /// Computes the sender payout a reconciliation would produce without stamping the order or
    /// saving a plan. It returns null when the order is missing, predates the start date or has no
    /// franchise wallet seller.
    /// </summary>
    public async Task<FranchiseSenderPayout?> PreviewSenderPayoutAsync(
        int orderId, IReadOnlyList<FranchiseReturnFeeDebt>? debts = null)
    {
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        if (franchise.Count == 0)
        {
            return null;
        }
        var snapshot = await _store.LoadOrderAsync(orderId);
        if (snapshot == null)
        {
            return null;
        }
        var startDate = await StartDateAsync();
        if (startDate.HasValue && (snapshot.Order.CreatedTime ?? _clock()).Date < startDate.Value)
        {
            return null;
        }
        var prices = await _store.LoadPriceSourceAsync();
        var (stamps, _) = await ResolveStampsAsync(
            snapshot, franchise, prices, snapshot.Order.CreatedBy);
        // Chỉ đơn có người bán là bưu cục bật ví.
        if (!await IsFranchiseWalletAsync(stamps.Seller, franchise))
        {
            return null;
        }

        var now = _clock();
        var trigger = new FranchiseLedgerTrigger(
            WalletEventType.CustomerReconciled, now, 0, null, 0, false);
        // Xem trước: dựng đơn như lúc đối soát khách hàng, không ghi gì vào sổ.
        var order = BuildOrder(snapshot, stamps, trigger, Array.Empty<FranchiseLedgerCollection>(), true)
            with { ReturnFeeDebts = debts ?? Array.Empty<FranchiseReturnFeeDebt>() };
        var entries = await _store.LoadEntriesAsync(orderId);
        // Plans against the real stored entries, so the preview reflects what has already been
        // recorded.
        var plan = FranchiseLedgerPlanner.Plan(order, trigger, entries,
            franchise.Contains, prices, await LoadParamsAsync(), now);
        return plan.SenderPayout;
    }

    /// <summary>
    /// Returns the order code, the participating agencies and, when applicable, the planner's
    /// forecast. A missing order gives null.
    /// </summary>
    public async Task<FranchiseOrderForecast?> ForecastAsync(int orderId)
    {
        var snapshot = await _store.LoadOrderAsync(orderId);
        if (snapshot == null)
        {
            return null;
        }

        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        // Đơn tạo trước ngày bắt đầu: không có dự báo.
        var startDate = await StartDateAsync();
        var beforeStart = startDate.HasValue
                          && (snapshot.Order.CreatedTime ?? _clock()).Date < startDate.Value;
        var prices = await _store.LoadPriceSourceAsync();
        var (stamps, _) = await ResolveStampsAsync(
            snapshot, franchise, prices, snapshot.Order.CreatedBy);
        var sellerIsFranchise = await IsFranchiseWalletAsync(stamps.Seller, franchise);
        var order = BuildOrder(snapshot, stamps, null, Array.Empty<FranchiseLedgerCollection>(), sellerIsFranchise);
        // Example: seller 7, pickup 7, expected pickup 9 and all other ids 0 give the participants
        // [7, 9], because zeros are dropped and duplicates removed.
        var participants = new[]
        {
            order.SellerAgencyId ?? 0,
            order.PickupAgencyId,
            order.ExpectPickupAgencyId,
            order.AgencyDeliveryAssignedId ?? 0,
            order.DeliveredAgencyId,
            order.ExpectDeliveryAgencyId,
            order.ReturnAgencyPlannedId ?? 0,
            order.ReturnedAgencyId,
        }.Where(a => a > 0).Distinct().ToList();

        // With no wallet agencies, or an order before the start date, the participants are still
        // returned but the forecast is null.
        if (franchise.Count == 0 || beforeStart)
        {
            return new FranchiseOrderForecast(snapshot.Order.Code, participants, null);
        }

        return new FranchiseOrderForecast(
            snapshot.Order.Code,
            participants,
            FranchiseLedgerPlanner.Forecast(order, franchise.Contains, prices, await LoadParamsAsync(), _clock()));
    }

    /// <summary>
    /// Sends low-balance warnings for the given agencies. Duplicates and non-positive ids are
    /// dropped, and one agency's failure does not stop the rest.
    /// </summary>
    public async Task WarnLowBalanceAsync(IEnumerable<int> agencyIds, FranchiseLedgerScope? scope = null)
    {
        if (_notifier == null)
        {
            return;
        }

        foreach (var agencyId in agencyIds.Distinct().Where(a => a > 0))
        {
            try
            {
                // Only Postoffice-type agencies are warned, whether or not they are in the wallet
                // set.
                if (!await IsFranchiseTypeAsync(agencyId, scope))
                {
                    continue;
                }
                var wallet = await _store.LoadWalletBalanceAsync(agencyId, scope);
                if (wallet == null || !FranchiseWalletRules.IsBelowWarning(wallet.Balance, wallet.WarningThreshold))
                {
                    continue;
                }
                // Giãn cách cảnh báo bằng một lần đánh dấu nguyên tử ở kho dữ liệu.
                if (!await _store.TryMarkLowBalanceNotifiedAsync(wallet.WalletId, _clock()))
                {
                    continue;
                }
                await _notifier.NotifyLowBalanceAsync(agencyId, wallet.Balance, wallet.WarningThreshold);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ví bưu cục: cảnh báo số dư thấp chi nhánh {Agency} lỗi", agencyId);
            }
        }
    }

    // ───────── Xác định, đóng dấu, đối chiếu ─────────

    /// <summary>Đối chiếu idempotent, dùng chung cho sự kiện và đối chiếu ngược.</summary>
    private async Task<FranchiseLedgerRunResult> RunAsync(
        int orderId, FranchiseLedgerTrigger? trigger, FranchiseLedgerScope? scope,
        IReadOnlyList<FranchiseReturnFeeDebt>? debts = null)
    {
        // Reconciles one order idempotently. After the entry checks it stamps the order, gathers
        // collections, guards payment and may lock an intra-region fee. It then plans against
        // existing entries, saves the plan, syncs issues, optionally checks invariants and warns
        // of low balances.
        var franchise = await _store.LoadWalletEnabledAgencyIdsAsync();
        // The trigger's operator agency can make an order involved; reconciliation passes 0.
        if (!await _store.IsFranchiseInvolvedAsync(orderId, trigger?.OperatorAgencyId ?? 0, franchise, scope))
        {
            return new FranchiseLedgerRunResult(0, 0, 0, 0, 0);
        }

        var snapshot = await _store.LoadOrderAsync(orderId, scope);
        if (snapshot == null)
        {
            return new FranchiseLedgerRunResult(0, 0, 0, 0, 0);
        }

        // Đơn tạo trước ngày bắt đầu → không có bút toán nào.
        var startDate = await StartDateAsync();
        if (startDate.HasValue && (snapshot.Order.CreatedTime ?? _clock()).Date < startDate.Value)
        {
            // Counted as one order seen, even though nothing is written.
            return new FranchiseLedgerRunResult(1, 0, 0, 0, 0);
        }

        var prices = await _store.LoadPriceSourceAsync(scope);
        // Parameters are read per run, so a config change takes effect on the next event.
        var prm = await LoadParamsAsync();

        // Writes any stamps still missing before planning, so that later runs see the same seller,
        // price version and route.
        var stampsResult = await EnsureStampsAsync(snapshot, franchise, prices, snapshot.Order.CreatedBy, scope);
        // Also stamps cashier agencies that were missing on the order's fee row.
        var collections = await CollectionsAsync(snapshot, scope);
        var issues = new List<string>();
        // May set or clear the order's below-fee hold flag and adds problems to the local issue
        // list.
        await PaymentGuardAsync(
            orderId, snapshot.Order.Code, snapshot.Fin,
            stampsResult.Seller, stampsResult.Created, franchise, issues, scope);

        // Uses the type check only, not wallet membership.
        var sellerIsFranchise = await IsFranchiseTypeAsync(stampsResult.Seller, scope);
        var order = BuildOrder(snapshot, stampsResult, trigger, collections, sellerIsFranchise);
        // Debts are applied only when some are given; otherwise the order keeps the debts
        // BuildOrder leaves it.
        if (debts != null && debts.Count > 0)
        {
            order = order with { ReturnFeeDebts = debts };
        }
        var franchiseOnly = await FranchiseOnlyAsync(franchise, scope);

        // Đơn nội vùng chưa qua kho trung chuyển: cước chính thức = cước tạm tính, chốt ngay tại nơi gửi.
        if (FranchiseLedgerPlanner.IsIntraRegion(order, trigger, franchiseOnly.Contains)
            && !await _store.HasLadaHubInboundAsync(orderId, scope))
        {
            var chargeWeight = snapshot.ChargeWeightGram > 0 ? snapshot.ChargeWeightGram : (int?)null;
            var locked = await _store.LockOfficialFeeAsync(orderId, snapshot.Fin.TotalFee, chargeWeight,
                OfficialFeeSource.DirectAtOrigin, _clock(), scope);
            if (locked)
            {
                // The in-memory order carries the freshly locked fee, so this plan uses it
                // immediately.
                order = order with { OfficialFee = snapshot.Fin.TotalFee, OfficialChargeWeightGram = chargeWeight };
            }
            else
            {
                // Đã có lần chốt trước: dùng cước chính thức đã chốt.
                var current = await _store.LoadOrderAsync(orderId, scope);
                // When locking did not write, an already-stored official fee is used instead; if
                // none exists, the order keeps what the snapshot had.
                if (current?.Fin.OfficialFee is decimal lockedFee)
                {
                    order = order with { OfficialFee = lockedFee, OfficialChargeWeightGram = current.Fin.OfficialChargeWeightGram };
                }
            }
        }

        var entries = await _store.LoadEntriesAsync(orderId, scope);
        var now = _clock();
        Func<int, bool> isWalletEnabled = franchise.Contains;
        // The plan is computed against the stored entries, so a repeated run adds only what is
        // missing.
        var plan = FranchiseLedgerPlanner.Plan(order, trigger, entries,
            isWalletEnabled, prices, prm, now);

        // Bưu cục phát tự quét nhận đơn chưa gán phát: ghi nhận gán phát cho bưu cục đó.
        if (trigger != null && trigger.Type == WalletEventType.LadaInbound && !trigger.OperatorIsLadaHub
            && snapshot.Ops.AgencyDeliveryAssignedId == null
            && FranchiseLedgerPlanner.IsInboundByDeliveryAgency(order, trigger.OperatorAgencyId, isWalletEnabled))
        {
            await _store.StampDeliveryAssignedAsync(orderId, trigger.OperatorAgencyId, scope);
        }

        // Đụng khóa chống trùng: dựng lại từ sổ rồi ghi lại một lần.
        try
        {
            // SystemActor is recorded as the writer of the plan's entries.
            await _store.SavePlanAsync(plan, SystemActor, now, scope);
        }
        catch (DbUpdateException ex)
        {
            _logger.LogWarning(ex, "Ví bưu cục: ghi đơn {OrderId} đụng khoá chống trùng — lập lại", orderId);
            // On a duplicate-key failure the entries are reloaded and the plan is rebuilt once; a
            // second failure propagates to the caller's catch.
            entries = await _store.LoadEntriesAsync(orderId, scope);
            plan = FranchiseLedgerPlanner.Plan(order, trigger, entries,
                isWalletEnabled, prices, prm, now);
            await _store.SavePlanAsync(plan, SystemActor, now, scope);
        }

        // Gán phát bị hủy: trả đơn về trạng thái chưa gán phát.
        if (trigger?.Type == WalletEventType.AgencyDeliveryUnassigned
            && snapshot.Ops.AgencyDeliveryAssignedId != null)
        {
            await _store.ClearDeliveryAssignedAsync(orderId, scope);
        }

        // Runs after the save, because it looks for the saved entries that match each held
        // collection.
        await MarkFranchiseHeldAsync(snapshot.Fin, franchiseOnly, scope);

        var allIssues = plan.Issues.Concat(issues).ToList();
        // Plan issues and guard issues are synced together with the flag set to true.
        await _store.SyncIssuesAsync(orderId, snapshot.Order.Code, allIssues, now, true, scope);

        // Đối chiếu ngược đơn đã kết thúc: kiểm sổ khớp bản kỳ vọng.
        var invariantBroken = trigger == null && FranchiseInvariant.IsEnded(snapshot.Ops.Status)
                              && await CheckInvariantAsync(order, isWalletEnabled, prices, prm, now, scope);

        // Informational entries are excluded, so only agencies whose balance actually moved are
        // considered for warnings.
        await WarnLowBalanceAsync(plan.Inserts.Where(e => !e.IsInformational).Select(e => e.AgencyId), scope);

        // Changed counts status changes plus recalculations, and issues include one extra when the
        // invariant is broken.
        return new FranchiseLedgerRunResult(1, plan.Inserts.Count,
            plan.StatusChanges.Count + plan.Recalculations.Count,
            plan.Issues.Count + issues.Count + (invariantBroken ? 1 : 0), 0)
        {
            SenderPayout = plan.SenderPayout,
        };
    }

    /// <summary>
    /// Khoản thu do nhân viên bưu cục nhượng quyền đang giữ → chuyển sang "Bưu cục giữ" khi sổ đã có
    /// bút toán còn hiệu lực cùng mã cho bưu cục đó.
    /// </summary>
    private async Task MarkFranchiseHeldAsync(
        Lada.Framework.Data.Domains.Orders.OrderFin fin, HashSet<int> franchiseOnly, FranchiseLedgerScope? scope)
    {
        // Marks the order's collections as held by the post office once the ledger has a live
        // entry of the matching code for the cashier's franchise agency.
        if (franchiseOnly.Count == 0)
        {
            return;
        }

        // Each part pairs the cashier, the entry code to look for and a function that sets that
        // part on the held record.
        var parts = new List<(int CashierId, string Code, Func<FranchiseHeldParts, FranchiseHeldParts> Apply)>();
        if (fin.SourceFeeStage == OrderFeeStage.Held && fin.SourceFeeCashierId > 0)
        {
            // The source fee maps to entry code E1 and the destination fee to E2; COD and the
            // deducted COD fee both map to E3.
            parts.Add((fin.SourceFeeCashierId, "E1", p => p with { SourceFeeCashierId = fin.SourceFeeCashierId }));
        }
        if (fin.DestFeeStage == OrderFeeStage.Held && fin.DestFeeCashierId > 0)
        {
            parts.Add((fin.DestFeeCashierId, "E2", p => p with { DestFeeCashierId = fin.DestFeeCashierId }));
        }
        if (fin.CodStage == OrderCodStage.Held && fin.CodCashierId > 0)
        {
            parts.Add((fin.CodCashierId, "E3", p => p with { CodCashierId = fin.CodCashierId }));
        }
        if (fin.DeductCodFeeStage == OrderFeeStage.Held && fin.DeductCodFeeCashierId > 0)
        {
            parts.Add((fin.DeductCodFeeCashierId, "E3", p => p with { DeductCodFeeCashierId = fin.DeductCodFeeCashierId }));
        }
        if (parts.Count == 0)
        {
            return;
        }

        var agencies = await _store.LoadUserAgencyIdsAsync(parts.Select(p => p.CashierId).Distinct(), scope);
        // Only cashiers whose agency is a Postoffice-type wallet agency are kept.
        parts = parts.Where(p => agencies.TryGetValue(p.CashierId, out var a) && franchiseOnly.Contains(a)).ToList();
        if (parts.Count == 0)
        {
            return;
        }

        // Entries are loaded by fin.Id, the same id that is logged as the order id below.
        var existing = await _store.LoadEntriesAsync(fin.Id, scope);
        var held = new FranchiseHeldParts();
        foreach (var part in parts)
        {
            var agencyId = agencies[part.CashierId];
            // A matching entry must be for the cashier's agency, carry the part's code, not be
            // informational, not be a reversal and not be Voided.
            if (existing.Any(e => e.AgencyId == agencyId && e.EntryCode == part.Code && !e.IsInformational
                                  && e.ReversalOfEntryId == null && e.Status != WalletEntryStatus.Voided))
            {
                held = part.Apply(held);
            }
        }
        if (held.IsEmpty)
        {
            return;
        }

        // The store returns how many parts it changed; a log line is written only when that count
        // is positive.
        var n = await _store.MarkFranchiseHeldAsync(fin.Id, held, scope);
        if (n > 0)
        {
            _logger.LogInformation("Ví bưu cục: đơn {OrderId} chuyển {Count} khoản sang \"Bưu cục giữ\"", fin.Id, n);
        }
    }

    // ───────── Tham số & dữ liệu đầu vào ─────────

    private FranchiseLedgerOrder BuildOrder(
        FranchiseLedgerOrderSnapshot s, FranchiseLedgerService.Stamps stamps,
        FranchiseLedgerTrigger? trigger, IReadOnlyList<FranchiseLedgerCollection> collections, bool sellerIsFranchise)
        => new()
        {
            OrderId = s.Order.Id,
            OrderCode = s.Order.Code ?? string.Empty,
            CreatedTime = s.Order.CreatedTime ?? _clock(),
            SellerAgencyId = stamps.Seller,
            SellerIsFranchise = sellerIsFranchise,
            PurchasePriceVersionId = stamps.Purchase,
            PriceRouteId = stamps.Route,
            ChargeWeightGram = s.ChargeWeightGram,
            PayFeeType = s.Fin.PayFeeType,
            TotalFee = s.Fin.TotalFee,
            SourceFee = s.Fin.SourceFee,
            DestFee = s.Fin.DestFee,
            CollectAmount = s.Fin.CollectAmount,
            CodFee = s.Fin.CodFee,
            OfficialFee = s.Fin.OfficialFee,
            OfficialChargeWeightGram = s.Fin.OfficialChargeWeightGram,
            SourceFeeCollectedAmount = s.Fin.SourceFeeCollectedAmount,
            Status = s.Ops.Status,
            PhysicalStatus = s.Ops.PhysicalStatus,
            HolderAgencyId = s.Ops.AgencyId,
            ExpectPickupAgencyId = s.Ops.ExpectAgencyPickupId,
            ExpectDeliveryAgencyId = s.Ops.ExpectAgencyDeliveryId,
            AgencyDeliveryAssignedId = s.Ops.AgencyDeliveryAssignedId,
            ReturnAgencyPlannedId = s.Ops.ReturnAgencyPlannedId,
            HadDeliveryFail = s.HadDeliveryFail || s.Ops.Status == OrderStatus.HuyDon,
            PickupAgencyId = s.Ops.AgencyPickedupId > 0
                ? s.Ops.AgencyPickedupId
                : trigger?.Type == WalletEventType.AgencyPickup ? trigger.OperatorAgencyId : 0,
            PickupAt = s.PickupTime,
            DeliveredAgencyId = s.Ops.AgencyDeliveredId > 0
                ? s.Ops.AgencyDeliveredId
                : trigger?.Type == WalletEventType.Delivered ? trigger.OperatorAgencyId : 0,
            DeliveredAt = s.DeliveryDate,
            ReturnedAgencyId = s.Ops.AgencyReturnedId,
            Collections = collections,
        };

    /// <summary>
    /// Người bán: bưu cục chủ khách hàng nếu bật ví; nếu không thì bưu cục tạo đơn khi bật ví; còn lại 0.
    /// </summary>
    private static int ResolveSeller(int? customerOwnerAgencyId, int createdAgencyId, HashSet<int> franchise)
    {
        // Example: an owner agency of 5 that is in the set gives 5. An owner of 8 that is not in
        // the set, with creator agency 3 in the set, gives 3, and so does a null owner with
        // creator 3. An owner of 0 always gives 0.
        if (customerOwnerAgencyId is int owner && franchise.Contains(owner))
        {
            return owner;
        }
        return customerOwnerAgencyId != 0 && createdAgencyId > 0 && franchise.Contains(createdAgencyId)
            ? createdAgencyId
            : 0;
    }

    private async Task<(int? Seller, int? Created)> ResolveSellerAsync(
        FranchiseLedgerOrderSnapshot s, HashSet<int> franchise, FranchiseLedgerScope? scope)
    {
        // The stored creator agency wins; otherwise it is looked up from the CreatedBy user, and a
        // user with no agency yields 0.
        var o = s.Order;
        var created = o.CreatedAgencyId;
        if (!created.HasValue && o.CreatedBy > 0)
        {
            created = (await _store.LoadUserAgencyIdsAsync(new[] { o.CreatedBy }, scope)).Values.FirstOrDefault();
        }
        // A stored seller stamp always wins, including a stored 0.
        var seller = o.SellerAgencyId ?? ResolveSeller(s.CustomerOwnerAgencyId, created ?? 0, franchise);
        return (seller, created);
    }

    /// <summary>
    /// Tính dấu của đơn (người bán, bưu cục tạo, bảng giá mua, tuyến) từ dấu đã lưu hoặc suy ra;
    /// Pending = còn dấu cần ghi. Không ghi gì — muốn lưu phải dùng EnsureStampsAsync.
    /// </summary>
    private async Task<(FranchiseLedgerService.Stamps Stamps, bool Pending)> ResolveStampsAsync(
        FranchiseLedgerOrderSnapshot s, HashSet<int> franchise,
        IFranchiseLedgerPriceSource prices, int creatorUserId,
        FranchiseLedgerScope? scope = null)
    {
        var o = s.Order;
        // When no creator agency is stored, the lookup uses the given creatorUserId if it is
        // positive, and otherwise the order's CreatedBy.
        int? created = o.CreatedAgencyId ??
                       (await _store.LoadUserAgencyIdsAsync(
                           new[] { creatorUserId > 0 ? creatorUserId : o.CreatedBy }, scope)).Values.FirstOrDefault();
        var seller = o.SellerAgencyId ?? ResolveSeller(s.CustomerOwnerAgencyId, created ?? 0, franchise);
        // The route comes from the stored stamp or from the source and destination wards, and may
        // stay null.
        var route = o.PriceRouteId ?? await _store.ResolveRouteIdAsync(s.SourceWardId, s.DestWardId, scope);
        // A purchase price version is derived only for wallet sellers. It is the seller's
        // internal-cost table in effect on the order's creation date, as converted by the
        // planner's VnDate.
        var purchase = o.PurchasePriceVersionId ??
                       (seller > 0 && franchise.Contains(seller)
                           ? prices.Effective(LadaPriceTableKind.InternalCost, seller, FranchiseLedgerPlanner.VnDate(o.CreatedTime ?? _clock()))?.VersionId
                           : null);
        // Example: a stored seller and creator, no stored version and a derived version of 42
        // gives pending true. If no version could be derived, that field alone does not make the
        // order pending.
        var pending = o.SellerAgencyId is null || o.CreatedAgencyId is null
                      || (o.PurchasePriceVersionId is null && purchase is not null)
                      || (o.PriceRouteId is null && route is not null);
        return (new FranchiseLedgerService.Stamps(seller, created, purchase, route), pending);
    }

    private async Task<FranchiseLedgerService.Stamps> EnsureStampsAsync(
        FranchiseLedgerOrderSnapshot s, HashSet<int> franchise,
        IFranchiseLedgerPriceSource prices, int creatorUserId,
        FranchiseLedgerScope? scope = null)
    {
        // Writes only fields whose stored value is null and passes null for the others, so
        // existing stamps are never overwritten.
        var (stamps, pending) = await ResolveStampsAsync(s, franchise, prices, creatorUserId, scope);
        if (pending)
        {
            var o = s.Order;
            await _store.StampOrderAsync(
                o.Id, o.SellerAgencyId is null ? stamps.Seller : null, o.CreatedAgencyId is null ? stamps.Created : null,
                o.PurchasePriceVersionId is null ? stamps.Purchase : null, o.PriceRouteId is null ? stamps.Route : null, scope);
        }

        return stamps;
    }

    /// <summary>
    /// Returns whether the order should stay held for collecting below the fee, keeping the stored
    /// flag and the in-memory fin in step.
    /// </summary>
    private async Task<bool> PaymentGuardAsync(int orderId, string code,
        Lada.Framework.Data.Domains.Orders.OrderFin fin, int? seller, int? created,
        HashSet<int> franchise, List<string> issues, FranchiseLedgerScope? scope = null)
    {
        // Kiểm khi người bán hoặc bưu cục tạo là bưu cục bật ví.
        var sellerIsWallet = await IsFranchiseWalletAsync(seller, franchise, scope);
        var originalWallet = await IsFranchiseWalletAsync(created, franchise, scope);
        if (!sellerIsWallet && !originalWallet)
        {
            // With neither a wallet seller nor a wallet creator, the existing flag is returned
            // unchanged and nothing is written.
            return fin.CodBelowFeeHold;
        }

        var mode = FranchisePayModes.FromPayFeeType(fin.PayFeeType, sellerIsWallet);
        // The official fee is used when locked, otherwise the provisional total; chargeKnown is
        // true only when an official fee exists.
        var problem = OrderPaymentRules.ValidateFranchisePayment(
            mode, sellerIsWallet, fin.CollectAmount,
            fin.OfficialFee ?? fin.TotalFee, fin.OfficialFee.HasValue);
        if (problem == null)
        {
            // A now-valid payment clears a previously set hold both in the store and in memory.
            if (fin.CodBelowFeeHold)
            {
                await _store.StampCodBelowFeeHoldAsync(orderId, false, scope);
                fin.CodBelowFeeHold = false;
            }
            return false;
        }

        // Added to the caller's issue list on every failing run, not only on the first.
        var message = $"Đơn {code}: {problem} Đang giữ hàng — bên bán sửa tiền thu hộ / hình thức trả cước trước khi xuất kho cho bưu cục phát.";
        issues.Add(message);
        if (!fin.CodBelowFeeHold)
        {
            await _store.StampCodBelowFeeHoldAsync(orderId, true, scope);
            fin.CodBelowFeeHold = true;
            // The seller is notified only when the hold is first set, and only when the seller is
            // a wallet franchise.
            if (sellerIsWallet && _notifier != null)
            {
                await _notifier.NotifyOrderHoldAsync(seller!.Value, orderId, code, message);
            }
        }
        return true;
    }

    /// <summary>
    /// Tính lại cước chính thức được khi: có bộ tính cước, không phụ phí loại hàng, không kiện có loại hàng,
    /// không đối tác và đủ phường gửi/nhận.
    /// </summary>
    private bool CanRequote(FranchiseLedgerOrderSnapshot s)
        => _requoter != null
           && s.Fin.GoodsAttributeFee == 0
           && !s.HasPackageGoodsCategory
           && string.IsNullOrWhiteSpace(s.Order.PartnerCode)
           && s.SourceWardId > 0 && s.DestWardId > 0;

    /// <summary>
    /// Builds the list of collected amounts with their cashiers and agencies for the planner, and
    /// stamps cashier agencies that are missing on the fee row.
    /// </summary>
    private async Task<List<FranchiseLedgerCollection>> CollectionsAsync(
        FranchiseLedgerOrderSnapshot s, FranchiseLedgerScope? scope)
    {
        var f = s.Fin;
        var raw = new List<(WalletMoneyComponent Component, decimal Amount, int CashierId,
            string? Username, int? AgencyId, DateTimeOffset? At)>();
        // Người thu là người thu ĐẦU TIÊN (nếu có), không thì người thu hiện hành.
        if (f.SourceFee > 0)
        {
            // Example: an original cashier 31 with current cashier 45 records 31. No original and
            // a current 45 records 45. With neither, no row is added.
            if (FirstCashierId(f.OriginalSourceFeeCashierId, f.SourceFeeCashierId) is int earlier)
            {
                raw.Add((WalletMoneyComponent.SourceFee, f.SourceFee, earlier,
                    FirstCashierUsername(f.OriginalSourceFeeCashierUsername, f.SourceFeeCashierUsername),
                    f.SourceFeeCashierAgencyId, f.SourceFeeCollectedTime));
            }
        }
        if (f.DestFee > 0)
        {
            if (FirstCashierId(f.OriginalDestFeeCashierId, f.DestFeeCashierId) is int earlier)
            {
                raw.Add((WalletMoneyComponent.DestFee, f.DestFee, earlier,
                    FirstCashierUsername(f.OriginalDestFeeCashierUsername, f.DestFeeCashierUsername),
                    f.DestFeeCashierAgencyId, f.DestFeeCollectedTime));
            }
        }
        if (f.CollectAmount > 0)
        {
            if (FirstCashierId(f.OriginalCodCashierId, f.CodCashierId) is int earlier)
            {
                raw.Add((WalletMoneyComponent.Collect, f.CollectAmount, earlier,
                    FirstCashierUsername(f.OriginalCodCashierUsername, f.CodCashierUsername),
                    f.CodCashierAgencyId, f.CodCollectedTime));
            }
        }
        // The transfer fee is recorded as a cashier collection only when a current cashier exists,
        // with no agency or time attached.
        if (f.TransferFee > 0 && f.TransferFeeCashierId > 0)
        {
            raw.Add((WalletMoneyComponent.TransferFee, f.TransferFee,
                f.TransferFeeCashierId, f.TransferFeeCashierUsername, null, null));
        }
        // Agencies are looked up only for rows without a stamped agency, so a stamped agency
        // always wins.
        var agencies = await _store.LoadUserAgencyIdsAsync(raw.Where(r => r.AgencyId is null).Select(r => r.CashierId), scope);
        int? resolve(int userId, int? stamped) =>
            stamped ?? (agencies.TryGetValue(userId, out var a) ? a : (int?)null);
        var result = raw.Select(r => new FranchiseLedgerCollection(
            r.Component, r.Amount, r.CashierId, r.Username, resolve(r.CashierId, r.AgencyId), r.At)).ToList();
        // Phí chuyển do cổng thanh toán thu.
        if (f.TransferFee > 0 && f.TransferFeeCashierId <= 0 && f.PayFeeType == PayFeeType.CollectFromSender
            && f.TransferFeeStage == OrderFeeStage.Cod)
        {
            result.Add(new FranchiseLedgerCollection(
                WalletMoneyComponent.TransferFee, f.TransferFee, 0, "Cổng thanh toán (NORTHWIND thu)", 0, null));
        }
        // Cột bưu cục thu chưa đóng dấu: lấy theo dòng thu vừa tính ra rồi đóng dấu lại.
        int? firstAgency(WalletMoneyComponent component, int? stamped) =>
            stamped is null ? result.FirstOrDefault(c => c.Component == component)?.CashierAgencyId : null;
        // Only columns with no stamped agency get a value, taken from the first matching
        // collection row; stamped columns stay null.
        var codAgency = firstAgency(WalletMoneyComponent.Collect, f.CodCashierAgencyId);
        var sourceAgency = firstAgency(WalletMoneyComponent.SourceFee, f.SourceFeeCashierAgencyId);
        var destAgency = firstAgency(WalletMoneyComponent.DestFee, f.DestFeeCashierAgencyId);
        // The store is written only when at least one of the three columns gained an agency.
        if (codAgency.HasValue || sourceAgency.HasValue || destAgency.HasValue)
        {
            await _store.StampCashierAgenciesAsync(f.Id, codAgency, sourceAgency, destAgency, scope);
        }
        return result;
    }

    private async Task<FranchiseWalletParams> LoadParamsAsync()
    {
        // A key whose read fails is left out, so FranchiseWalletParams.From receives null for it.
        var values = new Dictionary<string, string?>();
        foreach (var key in new[]
                 {
                     "FranchiseWallet.CodFeeRate", "FranchiseWallet.CodFeeThreshold",
                     "FranchiseWallet.CodFeeAgencyShare", "FranchiseWallet.ReturnLegRate",
                     "FranchiseWallet.ParamsVersion",
                 })
        {
            try
            {
                values[key] = await _appConfig.GetConfigValueAsync(key);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ví bưu cục: không đọc được AppConfig {Key} — dùng mặc định", key);
            }
        }
        return FranchiseWalletParams.From(k => values.TryGetValue(k, out var v) ? v : null);
    }

    /// <summary>Cờ bool ở AppConfig; lỗi/chưa có = tắt (fail-open).</summary>
    private async Task<bool> BoolConfigAsync(string key)
    {
        // "true" and "False" parse as booleans, "1" counts as true, and any other value, including
        // a missing one, is false.
        try
        {
            var raw = (await _appConfig.GetConfigValueAsync(key) ?? string.Empty).Trim();
            return bool.TryParse(raw, out var parsed) ? parsed : raw == "1";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ví bưu cục: không đọc được AppConfig {Key} — coi là tắt", key);
            return false;
        }
    }

    private async Task<DateTime?> StartDateAsync()
    {
        // Not wrapped in a catch, so a config read failure propagates to the caller's handler.
        var raw = await _appConfig.GetConfigValueAsync(StartDateKey);
        // Parsed with the invariant culture and cut to its Date part, so a time portion in the
        // value is ignored.
        return DateTime.TryParse((raw ?? string.Empty).Trim(),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.Date : null;
    }

    private async Task SafeIssueAsync(int orderId, string? orderCode, string message, FranchiseLedgerScope? scope = null)
    {
        // With a scope, the issue is appended as ServiceError; without one, a single ServiceError
        // issue is synced. Any failure here is only logged, so the caller's own error handling is
        // never replaced.
        try
        {
            if (scope != null)
            {
                await _store.AppendIssueAsync(orderId, orderCode, message,
                    FranchiseLedgerIssueKind.ServiceError, _clock());
            }
            else
            {
                await _store.SyncIssuesAsync(orderId, orderCode, new[] { message }, _clock(), false, null,
                    FranchiseLedgerIssueKind.ServiceError);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ví bưu cục: không ghi được sổ vấn đề cho đơn {OrderId}", orderId);
        }
    }

    /// <summary>
    /// Example: 1234567 formats as "1.234.567 đ", using the vi-VN group separator.
    /// </summary>
    private static string Money(decimal v) => v.ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("vi-VN")) + " đ";

    /// <summary>
    /// Người thu đầu tiên (original) nếu có, không thì người thu hiện hành; null khi không có ai.
    /// </summary>
    internal static int? FirstCashierId(int? original, int current)
        => original is > 0 ? original : (current > 0 ? current : (int?)null);

    /// <summary>Tên người thu đầu tiên; rỗng → tên người thu hiện hành.</summary>
    internal static string FirstCashierUsername(string? original, string? current) =>
        string.IsNullOrWhiteSpace(original) ? current! : original!;

    /// <summary>
    /// Seller, creator agency, purchase price version and route as resolved for one order; any of
    /// them may be null when neither stored nor derivable.
    /// </summary>
    private sealed record Stamps(int? Seller, int? Created, int? Purchase, int? Route);
}
