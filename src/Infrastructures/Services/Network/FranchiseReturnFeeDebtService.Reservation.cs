/*
 * Moves debt rows through a reconciliation slip. PlanSlipAsync decides which open debts offset
 * which franchise-seller orders, ReserveForSlipAsync stamps those rows with the slip and order,
 * and the slip then either frees them with ReleaseSlipAsync or closes them with
 * ApplySlipCompletedAsync. Every write is one set-based update whose filter repeats the expected
 * state, so a row already taken elsewhere is left alone and the affected-row count exposes the
 * clash. The fee total saved at reservation is rechecked at approval.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Vòng đời của nợ trong một phiên đối soát: chọn đơn đến giữ (<see cref="PlanSlipAsync"/>), giữ lúc mở phiên,
/// trả lại lúc huỷ, chốt khi duyệt. Mọi transition là CAS qua <c>DebtStatus</c>/<c>DebtSlipId</c>.
/// </summary>
public partial class FranchiseReturnFeeDebtService
{
    /// <summary>Đơn nào trong phiên là đơn hậu thu của NHẬN, và phần nợ thu trên đơn đó này.</summary>
    public async Task<FranchiseSlipPlan> PlanSlipAsync(int customerId, IReadOnlyCollection<int> orderIds)
    {
        var plan = new FranchiseSlipPlan();
        if (orderIds.Count == 0) return plan;

        // Chỉ đơn mà bưu cục nhượng quyền là bên GỬI (seller) mới được trừ nợ ở đây.
        var franchiseOrderIds = await FindFranchiseSellerOrderIdsAsync(orderIds);
        if (franchiseOrderIds.Count == 0) return plan;

        // Lấy cước phải trả của từng đơn qua đúng đường duyệt.
        var orders = new List<(int OrderId, decimal BookedTotal, FranchiseSenderPayout Payout)>();
        // Orders are visited in ascending id order so the input to the allocator is deterministic.
        // An order whose payout preview is null is dropped and gets no plan entry.
        foreach (var orderId in franchiseOrderIds.OrderBy(x => x))
        {
            var payout = await _ledger.PreviewSenderPayoutAsync(orderId);
            if (payout is not null) orders.Add((orderId, payout.Amount, payout));
        }
        if (orders.Count == 0) return plan;

        // The candidate debts are this customer's free debts at any franchise agency. How they are
        // spread across orders is left to FranchiseWalletRules.AllocateReturnFeeDebts.
        var debts = await OpenDebtsAsync(customerId);
        var allocation = FranchiseWalletRules.AllocateReturnFeeDebts(
            orders.Select(o => (o.OrderId, o.BookedTotal)), debts);

        foreach (var (orderId, bookedTotal, payout) in orders)
        {
            var reserved = allocation.TryGetValue(orderId, out var list) ? list : [];
            // The offset is the sum of the debts assigned to the order, and the remainder is the
            // payout amount less that, floored at zero: a payout of 100 with 30 of debt leaves 70,
            // and with 120 of debt leaves 0. Fee plus COD fee is the total that approval compares
            // against.
            var offset = reserved.Sum(d => d.Amount);
            plan.Orders[orderId] = new FranchiseSlipOrderPlan(
                orderId, payout.Fee + payout.CodFee, offset,
                Math.Max(0m, payout.Amount - offset), reserved);
        }
        return plan;
    }

    /// <summary>Giữ nợ mà phiên đã chọn dùng. Gọi trong bước tạo phiên, trong cùng transaction.</summary>
    public async Task ReserveForSlipAsync(int slipId, FranchiseSlipPlan plan)
    {
        var now = _clock();
        foreach (var order in plan.Orders.Values)
        {
            // Orders with no assigned debt get no reservation stamp.
            if (order.ReservedDebts.Count == 0) continue;

            // CAS: chỉ giữ khoản còn Open và chưa bị phiên khác giữ.
            var ids = order.ReservedDebts.Select(d => d.EntryId).ToList();
            var updated = await _entryRepo.Query()
                .Where(e => ids.Contains(e.Id)
                            && e.EntryType == FranchiseWalletEntryType.ReturnFeeDebt
                            && (e.DebtStatus == null || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open)
                            && e.DebtSlipId == null)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.DebtSlipId, (int?)slipId)
                    .SetProperty(e => e.DebtOffsetOrderId, (int?)order.OrderId)
                    .SetProperty(e => e.DebtReservedAt, now)
                    // Ghi lại cước của đơn lúc tạo phiên để đối chiếu khi duyệt.
                    .SetProperty(e => e.DebtBookedTotalAtReserve, (decimal?)order.BookedFeeTotal));
            // A short count means some debt was held by another slip or closed after planning. The
            // exception stops slip creation rather than continuing with a partly reserved plan.
            if (updated != ids.Count)
                throw new InvalidOperationException("GIU_NO_TRET_THAT_BAI");
        }
    }

    /// <summary>Trả lại toàn bộ nợ một phiên đã giữ.</summary>
    public async Task ReleaseSlipAsync(int slipId)
    {
        // Clears the slip, offset order and booked total on every row held by the slip. DebtStatus
        // is not changed, so a row that was only reserved becomes free for planning again.
        await _entryRepo.Query()
            .Where(e => e.DebtSlipId == slipId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(e => e.DebtSlipId, (int?)null)
                .SetProperty(e => e.DebtOffsetOrderId, (int?)null)
                .SetProperty(e => e.DebtBookedTotalAtReserve, (decimal?)null));
    }

    /// <summary>
    /// Chốt phía nợ khi phiên duyệt: các khoản nợ đã giữ cho đơn trong phiên được đánh dấu đã thu,
    /// khoản giữ cho đơn không còn trong phiên thì trả lại.
    /// </summary>
    public async Task ApplySlipCompletedAsync(
        int slipId, IReadOnlyList<(int DetailId, decimal ApprovedAmount)> details,
        Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction,
        int userId, string userName)
    {
        var now = _clock();
        var detailIds = details.Select(d => d.DetailId).ToHashSet();
        // The reservations are read once, untracked, before any update, and later grouping uses
        // this snapshot. Detail ids are matched against DebtOffsetOrderId, so they act as order
        // ids.
        var reservations = await _entryRepo.Query().Where(e => e.DebtSlipId == slipId).AsNoTracking().ToListAsync();

        // Nợ đã giữ cho đơn không còn trong phiên thì trả lại.
        var staleIds = reservations
            .Where(e => e.DebtOffsetOrderId is not { } offsetOrderId || !detailIds.Contains(offsetOrderId))
            .Select(e => e.Id)
            .ToList();
        // A reservation with no offset order, or for an order missing from the approved details,
        // is freed. The slip id is repeated in the filter so rows already moved are untouched.
        if (staleIds.Count > 0)
        {
            await _entryRepo.Query()
                .Where(e => staleIds.Contains(e.Id) && e.DebtSlipId == slipId)
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.DebtSlipId, (int?)null)
                    .SetProperty(e => e.DebtOffsetOrderId, (int?)null)
                    .SetProperty(e => e.DebtBookedTotalAtReserve, (decimal?)null));
        }

        foreach (var detail in details)
        {
            var group = reservations.Where(e => e.DebtOffsetOrderId == detail.DetailId).ToList();
            if (group.Count == 0) continue;

            // Cước của đơn phải còn đúng như lúc tạo phiên.
            var payout = await _ledger.PreviewSenderPayoutAsync(detail.DetailId);
            // Every row in a group got the same booked total when it was reserved, so Min yields
            // that value, and a null value skips the check. For example, with 50 locked and a
            // current fee of 40 plus a COD fee of 15, the total is 55 and approval throws.
            var lockedTotal = group.Min(e => e.DebtBookedTotalAtReserve);
            if (payout is null || (lockedTotal is { } locked && payout.Fee + payout.CodFee != locked))
                throw new InvalidOperationException($"DOI_KY_COUOC_KHI_DUYET: {detail.DetailId}");

            var ids = group.Select(e => e.Id).ToList();
            var updated = await _entryRepo.Query()
                .Where(e => ids.Contains(e.Id)
                            && e.DebtSlipId == slipId
                            && (e.DebtStatus == null || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open))
                .ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.DebtStatus, FranchiseReturnFeeDebtStatus.Collected)
                    .SetProperty(e => e.DebtClosedAt, now)
                    .SetProperty(e => e.UpdatedByUserName, userName));
            // Fewer rows updated than held means a debt changed after the snapshot, so approval
            // stops for that order.
            if (updated != ids.Count)
                throw new InvalidOperationException($"TRU_NO_CUOC_THAT_BAI: {detail.DetailId}");

            _logger.LogInformation(
                "Chốt nợ cước trả hàng đơn #{OrderId} trong phiên #{SlipId}: trừ nợ {Offset:N0} bởi {User}.",
                detail.DetailId, slipId, group.Sum(e => e.Amount), userName);
        }
    }
}
