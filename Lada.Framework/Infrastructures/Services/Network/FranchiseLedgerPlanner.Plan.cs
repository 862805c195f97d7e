using System.Globalization;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Lada.Framework.Infrastructures.Services.Network;

/// <summary>
/// The order side of the franchise wallet ledger. From an order's state it works out the lines each
/// wallet office should carry (amount &gt; 0: the office receives, &lt; 0: it pays Lada), then
/// compares them with the lines already booked: missing lines are inserted, lines that no longer
/// stand are reversed by an opposite line, provisional lines are repriced or confirmed once the
/// official fee is locked. The run is idempotent: planning again over its own result plans nothing.
/// <list type="bullet">
/// <item>E0 seller office buys the carriage at its internal cost (route and weight).</item>
/// <item>E1 fee collected from the sender by an office (cash it holds for Lada).</item>
/// <item>E2 fee collected at the delivery end by an office; held when assigned a receiver-paid order.</item>
/// <item>E3 COD: held on the delivery office when the order is assigned to it, or collected by an office.</item>
/// <item>E4 the fee the seller's customer paid to others, owed to the seller office.</item>
/// <item>E5 / E6 pickup and delivery fees earned by the offices doing them.</item>
/// <item>E7 the return leg paid by the seller office when the order goes back.</item>
/// <item>E8 at customer reconciliation, the fee withheld from the COD and the seller's share of the COD fee.</item>
/// </list>
/// </summary>
public static partial class FranchiseLedgerPlanner
{
    public const string CodeSellerCost = "E0";
    public const string CodeSourceCollected = "E1";
    public const string CodeDestCollected = "E2";
    public const string CodeCod = "E3";
    public const string CodeSale = "E4";
    public const string CodePickupFee = "E5";
    public const string CodeDeliveryFee = "E6";
    public const string CodeReturnLeg = "E7";
    public const string CodeReconcileSale = "E8";

    private static readonly string[] OrderCodes =
    [
        CodeSellerCost, CodeSourceCollected, CodeDestCollected, CodeCod, CodeSale,
        CodePickupFee, CodeDeliveryFee, CodeReturnLeg, CodeReconcileSale
    ];

    /// <summary>Lines planned from the order (not entered by hand).</summary>
    public static bool IsOrderCode(string? code) => code != null && OrderCodes.Contains(code);

    /// <summary>One line the order should carry for an office.</summary>
    private sealed record Line(
        int AgencyId,
        string Code,
        FranchiseOrderRole Role,
        WalletEntryType Type,
        WalletMoneyComponent Component,
        decimal Amount,
        bool Provisional,
        WalletEventType Event,
        DateTimeOffset? At,
        string Basis,
        InternalPricePick? Pick = null,
        InternalPriceCell? Cell = null,
        int? RouteId = null,
        decimal? BaseAmount = null,
        FranchiseLedgerCollection? Cashier = null);

    /// <summary>The pay mode of the order, with the seller counted as a wallet office only when it is one.</summary>
    public static FranchisePayMode ModeOf(FranchiseLedgerOrder order, Func<int, bool> isWalletEnabled) =>
        FranchisePayModes.FromPayFeeType(order.PayFeeType, SellerOf(order, isWalletEnabled) > 0);

    /// <summary>
    /// What the delivery office must hold on its wallet when the order is assigned to it: the COD it
    /// will collect, else the fee the receiver pays in cash; null when it collects nothing.
    /// </summary>
    public static (WalletEntryType type, decimal amount)? HoldAtOutbound(FranchiseLedgerOrder order, FranchisePayMode mode)
    {
        if (order.AgencyDeliveryAssignedId is not > 0)
        {
            return null;
        }

        if (order.CollectAmount > 0)
        {
            return (WalletEntryType.CodCollection, order.CollectAmount);
        }

        var fee = ReceiverFee(order, mode);
        return fee > 0 ? (WalletEntryType.FeeCollection, fee) : null;
    }

    /// <summary>
    /// Picked up and delivered by the same franchise office: the order never reaches a Lada hub, so
    /// its provisional fee is final where it was sent.
    /// </summary>
    public static bool IsIntraRegion(FranchiseLedgerOrder order, FranchiseLedgerTrigger? trigger, Func<int, bool> isFranchise)
    {
        var pickup = order.PickupAgencyId > 0
            ? order.PickupAgencyId
            : trigger?.Type == WalletEventType.AgencyPickup ? trigger.OperatorAgencyId : 0;
        var delivery = order.DeliveredAgencyId > 0
            ? order.DeliveredAgencyId
            : order.AgencyDeliveryAssignedId ?? order.ExpectDeliveryAgencyId;
        return pickup > 0 && pickup == delivery && isFranchise(pickup);
    }

    /// <summary>
    /// The office scanning the order in is the wallet office expected to deliver it (and not the one
    /// that picked it up), and the order is not delivered yet.
    /// </summary>
    public static bool IsInboundByDeliveryAgency(FranchiseLedgerOrder order, int agencyId, Func<int, bool> isWalletEnabled) =>
        agencyId > 0 && isWalletEnabled(agencyId)
        && agencyId == order.ExpectDeliveryAgencyId
        && agencyId != order.PickupAgencyId
        && order.DeliveredAgencyId <= 0;

    /// <summary>
    /// Plans one ledger run of the order against its booked <paramref name="entries"/>.
    /// </summary>
    public static FranchiseLedgerPlan Plan(
        FranchiseLedgerOrder order, FranchiseLedgerTrigger? trigger, IReadOnlyList<FranchiseWalletEntry> entries,
        Func<int, bool> isWalletEnabled, IFranchiseLedgerPriceSource prices, FranchiseWalletParams prm, DateTimeOffset now)
    {
        var plan = new FranchiseLedgerPlan();
        var expected = Expected(order, trigger, isWalletEnabled, prices, prm, false, plan.Issues, out var payout);
        plan.SenderPayout = payout;

        var booked = entries
            .Where(e => e.OrderId == order.OrderId && !e.IsDeleted && IsOrderCode(e.EntryCode)
                        && e.Status is not (WalletEntryStatus.Voided or WalletEntryStatus.Cancelled or WalletEntryStatus.Superseded))
            .ToList();
        var seq = entries.Where(e => e.OrderId == order.OrderId)
            .GroupBy(e => e.AgencyId)
            .ToDictionary(g => g.Key, g => g.Max(e => e.EventSeq));
        int NextSeq(int agencyId) => seq[agencyId] = (seq.TryGetValue(agencyId, out var s) ? s : 0) + 1;

        var keys = expected.Select(l => (l.AgencyId, l.Code))
            .Concat(booked.Select(e => (e.AgencyId, Code: e.EntryCode)))
            .Distinct()
            .OrderBy(k => k.Code, StringComparer.Ordinal).ThenBy(k => k.AgencyId)
            .ToList();

        foreach (var (agencyId, code) in keys)
        {
            var want = expected.FirstOrDefault(l => l.AgencyId == agencyId && l.Code == code);
            // What reconciliation booked is only ever changed by another reconciliation.
            if (want == null && code == CodeReconcileSale)
            {
                continue;
            }

            var have = booked.Where(e => e.AgencyId == agencyId && e.EntryCode == code).ToList();
            var live = have.Where(e => e.ReversalOfEntryId == null && !have.Any(r => r.ReversalOfEntryId == e.Id)).ToList();
            var current = have.Sum(e => e.Amount);
            var wantAmount = want?.Amount ?? 0m;

            if (current == wantAmount)
            {
                if (want != null)
                {
                    foreach (var e in live)
                    {
                        if (!want.Provisional && e.Status == WalletEntryStatus.Pending)
                        {
                            plan.StatusChanges.Add(new FranchiseLedgerStatusChange(
                                new FranchiseWalletEntry { Id = e.Id, PostedAt = now }, WalletEntryStatus.Confirmed));
                        }

                        if (want.Cashier is { } c && (e.CashierUserId != c.CashierId || e.CashierAgencyId != c.CashierAgencyId
                                                      || e.CashierUserName != c.CashierUserName))
                        {
                            plan.CashierUpdates.Add(new FranchiseWalletEntry
                            {
                                Id = e.Id, CashierUserId = c.CashierId, CashierUserName = c.CashierUserName,
                                CashierAgencyId = c.CashierAgencyId
                            });
                        }
                    }
                }

                continue;
            }

            // A single provisional line not yet settled is repriced in place while the amount is
            // still provisional; once final, it is reversed and booked again as confirmed (the
            // store reprices only pending lines).
            if (want is { Provisional: true } && have.Count == 1 && live.Count == 1
                && live[0].Status == WalletEntryStatus.Pending && live[0].SettlementId == null)
            {
                var recalculated = NewEntry(order, want, trigger, now, 0);
                recalculated.Id = live[0].Id;
                plan.Recalculations.Add(recalculated);
                continue;
            }

            // Otherwise what stands is reversed and the wanted amount booked afresh.
            var why = want == null ? "đơn không còn phát sinh khoản này" : $"số đúng nay là {Money(wantAmount)}";
            foreach (var e in live)
            {
                plan.Inserts.Add(Reversal(e, trigger, now, NextSeq(agencyId), why));
            }

            if (want != null && wantAmount != 0)
            {
                plan.Inserts.Add(NewEntry(order, want, trigger, now, NextSeq(agencyId)));
            }
        }

        return plan;
    }

    /// <summary>
    /// The lines the order is expected to produce over its life, as if it runs to a successful
    /// delivery at the offices it is planned for (pickup and delivery offices, collections by pay mode).
    /// </summary>
    public static FranchiseLedgerForecast Forecast(
        FranchiseLedgerOrder order, Func<int, bool> isWalletEnabled, IFranchiseLedgerPriceSource prices,
        FranchiseWalletParams prm, DateTimeOffset now)
    {
        var issues = new List<string>();
        var lines = Expected(order, null, isWalletEnabled, prices, prm, true, issues, out _);
        return new FranchiseLedgerForecast(
            lines.Where(l => l.Amount != 0)
                .Select(l => new FranchiseLedgerForecastLine(
                    l.AgencyId, l.Amount >= 0 ? FranchiseLedgerDirection.In : FranchiseLedgerDirection.Out, l.Code, l.Amount))
                .ToList(),
            order.OfficialFee == null,
            issues);
    }

    /// <summary>The seller office when it is a franchise office with its wallet on, else 0.</summary>
    private static int SellerOf(FranchiseLedgerOrder order, Func<int, bool> isWalletEnabled) =>
        order.SellerIsFranchise && order.SellerAgencyId is > 0 && isWalletEnabled(order.SellerAgencyId.Value)
            ? order.SellerAgencyId.Value
            : 0;

    /// <summary>The fee the receiver pays in cash at the delivery end (none when it is deducted from a COD).</summary>
    private static decimal ReceiverFee(FranchiseLedgerOrder order, FranchisePayMode mode)
    {
        if (!FranchisePayModes.PaidAtDelivery(mode)
            || (order.PayFeeType == PayFeeType.CodDeductFee && order.CollectAmount > 0))
        {
            return 0m;
        }

        return order.DestFee > 0 ? order.DestFee : order.FeeBase;
    }

    private static List<Line> Expected(
        FranchiseLedgerOrder order, FranchiseLedgerTrigger? trigger, Func<int, bool> isWalletEnabled,
        IFranchiseLedgerPriceSource prices, FranchiseWalletParams prm, bool forecast,
        List<string> issues, out FranchiseSenderPayout? payout)
    {
        payout = null;
        var lines = new List<Line>();
        bool wallet(int agencyId) => agencyId > 0 && isWalletEnabled(agencyId);
        var mode = ModeOf(order, isWalletEnabled);
        var seller = SellerOf(order, isWalletEnabled);
        var code = order.OrderCode;
        var weight = order.WeightBase;
        var provisional = order.OfficialFee == null;
        var createdDay = VnDate(order.CreatedTime);

        var cancelled = order.Status == OrderStatus.Cancel;
        var pickup = order.PickupAgencyId > 0 ? order.PickupAgencyId : forecast ? order.ExpectPickupAgencyId : 0;
        var pickedUp = forecast
            ? !cancelled
            : order.PickupAgencyId > 0 || order.PickupAt != null || order.DeliveredAgencyId > 0;
        var returned = !forecast && (order.ReturnedAgencyId > 0
                                     || order.Status is OrderStatus.Returned or OrderStatus.ReturnToSenderSuccess);
        var delivered = forecast ? !cancelled : order.DeliveredAgencyId > 0 && !returned;
        var unassigning = trigger?.Type == WalletEventType.AgencyDeliveryUnassigned;
        var deliveryOffice = order.DeliveredAgencyId > 0
            ? order.DeliveredAgencyId
            : unassigning ? 0 : order.AgencyDeliveryAssignedId ?? (forecast ? order.ExpectDeliveryAgencyId : 0);
        // The delivery office answers for the order from assignment until it is delivered or goes back.
        var holdsGoods = deliveryOffice > 0 && !returned && !cancelled;

        // E0: the seller buys the carriage at its internal cost.
        decimal? sellerCost = null;
        if (seller > 0 && pickedUp)
        {
            var price = PriceOf(prices, InternalPriceTableKind.InternalCost, seller, order.PurchasePriceVersionId,
                order.PriceRouteId, weight, createdDay);
            if (price is { } p)
            {
                sellerCost = p.Value;
                lines.Add(new Line(seller, CodeSellerCost, FranchiseOrderRole.Origin, WalletEntryType.ShippingFee,
                    WalletMoneyComponent.Amount, -p.Value, provisional, WalletEventType.OrderPickup, order.PickupAt,
                    $"Giá vốn nội bộ {p.Pick.VersionCode}: {RouteLabel(order.PriceRouteId)}, {weight} g → {Money(p.Value)}",
                    p.Pick, p.Cell, order.PriceRouteId, order.FeeBase));
            }
            else
            {
                issues.Add($"Đơn {code}: chưa có bảng giá vốn nội bộ áp cho bưu cục #{seller} ({RouteLabel(order.PriceRouteId)}, {weight} g) — chưa ghi dòng {CodeSellerCost}.");
            }
        }

        // E5: the office that picked the order up earns the pickup fee.
        if (wallet(pickup) && pickedUp)
        {
            var day = VnDate(order.PickupAt ?? order.CreatedTime);
            if (PriceOf(prices, InternalPriceTableKind.Pickup, pickup, null, order.PriceRouteId, weight, day) is { } p)
            {
                lines.Add(new Line(pickup, CodePickupFee, FranchiseOrderRole.Pickup, WalletEntryType.ShippingFee,
                    WalletMoneyComponent.Amount, p.Value, provisional, WalletEventType.AgencyPickup, order.PickupAt,
                    $"Phí lấy hàng {p.Pick.VersionCode}: {weight} g → {Money(p.Value)}", p.Pick, p.Cell, order.PriceRouteId));
            }
            else
            {
                issues.Add($"Đơn {code}: chưa có bảng phí lấy hàng áp cho bưu cục #{pickup} — chưa ghi dòng {CodePickupFee}.");
            }
        }

        // E6: the office that delivered the order earns the delivery fee.
        if (wallet(deliveryOffice) && delivered)
        {
            var day = VnDate(order.DeliveredAt ?? order.CreatedTime);
            if (PriceOf(prices, InternalPriceTableKind.Delivery, deliveryOffice, null, order.PriceRouteId, weight, day) is { } p)
            {
                lines.Add(new Line(deliveryOffice, CodeDeliveryFee, FranchiseOrderRole.Delivery, WalletEntryType.ShippingFee,
                    WalletMoneyComponent.Amount, p.Value, provisional, WalletEventType.DeliveredSuccess, order.DeliveredAt,
                    $"Phí giao hàng {p.Pick.VersionCode}: {weight} g → {Money(p.Value)}", p.Pick, p.Cell, order.PriceRouteId));
            }
            else
            {
                issues.Add($"Đơn {code}: chưa có bảng phí giao hàng áp cho bưu cục #{deliveryOffice} — chưa ghi dòng {CodeDeliveryFee}.");
            }
        }

        // E7: the seller pays the return leg, a share of its forward cost.
        if (seller > 0 && returned && sellerCost is { } forward)
        {
            var leg = Math.Round(forward * prm.ReturnLegRate, 0, MidpointRounding.AwayFromZero);
            if (leg > 0)
            {
                lines.Add(new Line(seller, CodeReturnLeg, FranchiseOrderRole.Reverse, WalletEntryType.ReverseFeeCost,
                    WalletMoneyComponent.Amount, -leg, provisional, WalletEventType.Returned, null,
                    $"Chiều hoàn = {prm.ReturnLegRate:0.##%} × giá vốn {Money(forward)} (tham số {prm.ParamsVersion})",
                    RouteId: order.PriceRouteId, BaseAmount: forward));
            }
        }

        // Money collected: the collecting wallet office holds it for Lada (E1, E2, E3), and the fee
        // part belongs to the seller's sale (E4).
        var sourceHeld = new Dictionary<int, (decimal Amount, FranchiseLedgerCollection? By)>();
        var destHeld = new Dictionary<int, (decimal Amount, FranchiseLedgerCollection? By)>();
        var codHeld = new Dictionary<int, (decimal Amount, FranchiseLedgerCollection? By)>();
        decimal feeCollected = 0m;
        decimal collectedAtPickup = 0m;
        var collections = forecast ? Hypothetical(order, mode, pickup, deliveryOffice) : order.Collections;
        foreach (var c in collections)
        {
            var office = c.CashierAgencyId ?? 0;
            switch (c.Component)
            {
                case WalletMoneyComponent.SourceFee:
                {
                    var amount = order.SourceFeeCollectedAmount ?? c.Amount;
                    feeCollected += amount;
                    collectedAtPickup += amount;
                    if (wallet(office)) sourceHeld[office] = (Get(sourceHeld, office) + amount, c);
                    break;
                }
                case WalletMoneyComponent.TransferFee:
                    feeCollected += c.Amount;
                    if (wallet(office)) sourceHeld[office] = (Get(sourceHeld, office) + c.Amount, c);
                    break;
                case WalletMoneyComponent.DestFee:
                    feeCollected += c.Amount;
                    if (wallet(office)) destHeld[office] = (Get(destHeld, office) + c.Amount, c);
                    break;
                case WalletMoneyComponent.Collect:
                    if (wallet(office)) codHeld[office] = (Get(codHeld, office) + c.Amount, c);
                    break;
            }
        }

        // Holds on the office the order is assigned to, unless the money was already collected.
        if (holdsGoods && wallet(deliveryOffice))
        {
            if (order.CollectAmount > 0 && codHeld.Count == 0)
            {
                codHeld[deliveryOffice] = (order.CollectAmount, null);
            }

            var receiverFee = ReceiverFee(order, mode);
            if (receiverFee > 0 && destHeld.Count == 0)
            {
                destHeld[deliveryOffice] = (receiverFee, null);
            }
        }

        foreach (var (office, (amount, by)) in sourceHeld)
        {
            lines.Add(new Line(office, CodeSourceCollected, FranchiseOrderRole.Pickup, WalletEntryType.FeeCollection,
                WalletMoneyComponent.SourceFee, -amount, false, WalletEventType.CollectPayment, by?.CollectedAt,
                $"Thu cước người gửi {Money(amount)}" + (by?.CashierUserName is { } u ? $" — {u}" : string.Empty),
                BaseAmount: amount, Cashier: by));
        }

        foreach (var (office, (amount, by)) in destHeld)
        {
            lines.Add(new Line(office, CodeDestCollected, FranchiseOrderRole.Delivery, WalletEntryType.FeeCollection,
                WalletMoneyComponent.DestFee, -amount, false,
                by == null ? WalletEventType.AgencyDeliveryAssigned : WalletEventType.CollectPayment, by?.CollectedAt,
                by == null
                    ? $"Giữ cước người nhận trả {Money(amount)} khi giao đơn cho bưu cục phát"
                    : $"Thu cước người nhận {Money(amount)}" + (by.CashierUserName is { } u ? $" — {u}" : string.Empty),
                BaseAmount: amount, Cashier: by));
        }

        foreach (var (office, (amount, by)) in codHeld)
        {
            lines.Add(new Line(office, CodeCod, FranchiseOrderRole.Delivery, WalletEntryType.CodCollection,
                WalletMoneyComponent.Collect, -amount, false,
                by == null ? WalletEventType.AgencyDeliveryAssigned : WalletEventType.CollectPayment, by?.CollectedAt,
                by == null
                    ? $"Giữ tiền thu hộ {Money(amount)} khi giao đơn cho bưu cục phát"
                    : $"Thu hộ {Money(amount)}" + (by.CashierUserName is { } u ? $" — {u}" : string.Empty),
                BaseAmount: amount, Cashier: by));
        }

        if (seller > 0 && feeCollected > 0)
        {
            lines.Add(new Line(seller, CodeSale, FranchiseOrderRole.Origin, WalletEntryType.SaleToCustomer,
                WalletMoneyComponent.Amount, feeCollected, false, WalletEventType.CollectPayment, null,
                $"Cước khách của bưu cục đã trả {Money(feeCollected)}", BaseAmount: feeCollected));
        }

        // E8 and the sender payout: a delivered COD order of a wallet seller, at customer reconciliation.
        if (seller > 0 && order.CollectAmount > 0 && delivered && !forecast
            && trigger?.Type == WalletEventType.CustomerReconciled)
        {
            var fee = mode switch
            {
                FranchisePayMode.CollectAtPickup => Math.Max(0m, order.FeeBase - collectedAtPickup),
                FranchisePayMode.ReceiverPays when order.PayFeeType == PayFeeType.CodDeductFee => order.FeeBase,
                _ => 0m,
            };
            var codFee = prm.CodFeeOf(order.CollectAmount);
            var gross = Math.Max(0m, order.CollectAmount - fee - codFee);
            var debtOffset = order.ReturnFeeDebts.Sum(d => d.Amount);
            payout = new FranchiseSenderPayout(Math.Max(0m, gross - debtOffset), fee, codFee, debtOffset);

            var share = fee + Math.Round(codFee * prm.CodFeeAgencyShare, 0, MidpointRounding.AwayFromZero);
            if (share > 0)
            {
                lines.Add(new Line(seller, CodeReconcileSale, FranchiseOrderRole.Origin, WalletEntryType.SaleToCustomer,
                    WalletMoneyComponent.Collect, share, provisional, WalletEventType.CustomerReconciled, trigger.At,
                    $"Đối soát khách: cước trừ vào thu hộ {Money(fee)} + {prm.CodFeeAgencyShare:0.##%} phí thu hộ {Money(codFee)} (tham số {prm.ParamsVersion})",
                    BaseAmount: order.CollectAmount));
            }
        }

        return lines;
    }

    /// <summary>The collections a forecast assumes: by pay mode at the planned offices.</summary>
    private static List<FranchiseLedgerCollection> Hypothetical(FranchiseLedgerOrder order, FranchisePayMode mode, int pickup, int delivery)
    {
        var list = new List<FranchiseLedgerCollection>();
        if (FranchisePayModes.HoldsAtPickup(mode) && order.FeeBase > 0)
        {
            list.Add(new FranchiseLedgerCollection(WalletMoneyComponent.SourceFee,
                order.SourceFee > 0 ? order.SourceFee : order.FeeBase, 0, null, pickup, null));
        }

        var receiverFee = ReceiverFee(order, mode);
        if (receiverFee > 0)
        {
            list.Add(new FranchiseLedgerCollection(WalletMoneyComponent.DestFee, receiverFee, 0, null, delivery, null));
        }

        if (order.CollectAmount > 0)
        {
            list.Add(new FranchiseLedgerCollection(WalletMoneyComponent.Collect, order.CollectAmount, 0, null, delivery, null));
        }

        return list;
    }

    private static decimal Get(Dictionary<int, (decimal Amount, FranchiseLedgerCollection? By)> map, int key) =>
        map.TryGetValue(key, out var v) ? v.Amount : 0m;

    private static FranchiseWalletEntry NewEntry(
        FranchiseLedgerOrder order, Line line, FranchiseLedgerTrigger? trigger, DateTimeOffset now, int seq)
    {
        var status = line.Provisional ? WalletEntryStatus.Pending : WalletEntryStatus.Confirmed;
        var basis = line.Basis.Length > 512 ? line.Basis[..511] + "…" : line.Basis;
        return new FranchiseWalletEntry
        {
            AgencyId = line.AgencyId,
            OrderId = order.OrderId,
            OrderCode = order.OrderCode,
            OrderRole = line.Role,
            EntryType = line.Type,
            EntryCode = line.Code,
            Amount = line.Amount,
            Status = status,
            EventType = trigger?.Type ?? line.Event,
            EventSeq = seq,
            MoneyComponent = line.Component,
            EventAt = line.At ?? trigger?.At ?? now,
            PostedAt = status == WalletEntryStatus.Confirmed ? now : null,
            PriceVersionId = line.Pick?.Id,
            PriceVersionCode = line.Pick?.VersionCode,
            PriceCellId = line.Cell?.Id,
            RouteId = line.RouteId,
            ChargeWeightGram = order.WeightBase,
            BaseAmount = line.BaseAmount ?? Math.Abs(line.Amount),
            BaseIsOfficial = order.OfficialFee != null,
            PayFeeTypeAtEvent = order.PayFeeType,
            Basis = basis,
            CashierUserId = line.Cashier is { CashierId: > 0 } c ? c.CashierId : null,
            CashierUserName = line.Cashier?.CashierUserName,
            CashierAgencyId = line.Cashier?.CashierAgencyId,
        };
    }

    /// <summary>An opposite line cancelling <paramref name="original"/>, in the same state of posting.</summary>
    private static FranchiseWalletEntry Reversal(
        FranchiseWalletEntry original, FranchiseLedgerTrigger? trigger, DateTimeOffset now, int seq, string why)
    {
        var pending = original.Status == WalletEntryStatus.Pending;
        return new FranchiseWalletEntry
        {
            AgencyId = original.AgencyId,
            OrderId = original.OrderId,
            OrderCode = original.OrderCode,
            OrderRole = original.OrderRole,
            EntryType = original.EntryType,
            EntryCode = original.EntryCode,
            Amount = -original.Amount,
            IsInformational = original.IsInformational,
            Status = pending ? WalletEntryStatus.Pending : WalletEntryStatus.Confirmed,
            EventType = trigger?.Type ?? original.EventType,
            EventSeq = seq,
            MoneyComponent = original.MoneyComponent,
            EventAt = trigger?.At ?? now,
            PostedAt = pending ? null : now,
            PriceVersionId = original.PriceVersionId,
            PriceVersionCode = original.PriceVersionCode,
            PriceCellId = original.PriceCellId,
            RouteId = original.RouteId,
            ChargeWeightGram = original.ChargeWeightGram,
            BaseAmount = original.BaseAmount,
            BaseIsOfficial = original.BaseIsOfficial,
            PayFeeTypeAtEvent = original.PayFeeTypeAtEvent,
            Basis = $"Đảo dòng #{original.Id} ({Money(original.Amount)}): {why}",
            CashierUserId = original.CashierUserId,
            CashierUserName = original.CashierUserName,
            CashierAgencyId = original.CashierAgencyId,
            ReversalOfEntryId = original.Id,
        };
    }

    /// <summary>
    /// The price of a weight in a price version: the version given, else the one in force for the
    /// office on the day. Cells of the order's route win over route-less cells; the step whose
    /// weight range holds the weight gives the price, and beyond the last step the step-price cells
    /// add their value for each started step of weight.
    /// </summary>
    private static (decimal Value, InternalPriceCell Cell, InternalPricePick Pick)? PriceOf(
        IFranchiseLedgerPriceSource prices, InternalPriceTableKind kind, int agencyId, int? versionId,
        int? routeId, int weight, DateTime day)
    {
        var pick = versionId is > 0 ? prices.Version(versionId.Value) : prices.Effective(kind, agencyId, day);
        if (pick == null)
        {
            return null;
        }

        var cells = routeId.HasValue && pick.Cells.Any(c => c.RouteId == routeId)
            ? pick.Cells.Where(c => c.RouteId == routeId).ToList()
            : pick.Cells.Where(c => c.RouteId == null).ToList();
        var steps = cells.Where(c => c.PriceType is PriceType.StepPrice or PriceType.RangeStepPrice).ToList();
        var bases = cells.Except(steps).OrderBy(c => c.MinWeight).ThenBy(c => c.SortOrder).ToList();
        if (bases.Count == 0)
        {
            return null;
        }

        var w = Math.Max(weight, 0);
        var hit = bases.FirstOrDefault(c => w >= c.MinWeight && (c.MaxWeight <= 0 || w <= c.MaxWeight));
        if (hit != null)
        {
            return (hit.Value, hit, pick);
        }

        if (w < bases[0].MinWeight)
        {
            return (bases[0].Value, bases[0], pick);
        }

        var top = bases.OrderByDescending(c => c.MaxWeight).First();
        var value = top.Value;
        foreach (var s in steps.Where(s => s.StepWeight > 0 && w > s.MinWeight))
        {
            var upper = s.MaxWeight > 0 ? Math.Min(w, s.MaxWeight) : w;
            var over = upper - Math.Max(s.MinWeight, top.MaxWeight);
            if (over > 0)
            {
                value += Math.Ceiling((decimal)over / s.StepWeight) * s.Value;
            }
        }

        return (value, top, pick);
    }

    private static string RouteLabel(int? routeId) => routeId is > 0 ? $"tuyến #{routeId}" : "chưa xác định tuyến";

    private static string Money(decimal v) => v.ToString("#,##0", CultureInfo.GetCultureInfo("vi-VN")) + " đ";
}
