/*
 * Supplies the lookups behind planning and display: which agencies are franchise wallet agencies,
 * which orders such an agency sent, which customer debts are still free to allocate, and how
 * ledger rows become items. FranchiseWalletAgencyIdsAsync is the shared gate, and when it is empty
 * both OpenDebtsAsync and FindFranchiseSellerOrderIdsAsync return empty.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchiseReturnFeeDebtService
{
    /// <summary>Nợ trả hàng chưa tất toán của KH, cũ nhất trước.</summary>
    private async Task<List<FranchiseReturnFeeDebt>> OpenDebtsAsync(int customerId)
    {
        // Giới hạn trong đơn của chính khách hàng này.
        var orderIds = _orderRepo.Query().Where(o => o.CustomerId == customerId).Select(o => o.Id);
        var franchise = (await FranchiseWalletAgencyIdsAsync()).ToList();
        if (franchise.Count == 0) return [];

        // The customer's order ids remain an unexecuted query and are sent as a subquery. A row
        // qualifies only when no slip holds it, it is open (null counts as open) and its amount is
        // positive. Sorting by order id and then entry id fixes the order given to the allocator.
        var rows = await DebtRows().AsNoTracking()
            .Where(e => orderIds.Contains(e.OrderId!.Value)
                        && franchise.Contains(e.AgencyId))
            // Dòng đã giữ cho phiên khác là nợ của phiên đó đến khi phiên ấy duyệt/huỷ.
            .Where(e => e.DebtSlipId == null
                        && (e.DebtStatus == null || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open)
                        && e.Amount > 0m)
            .OrderBy(e => e.OrderId)
            .ThenBy(e => e.Id)
            .ToListAsync();

        // OrderId is non-null because DebtRows excludes rows without one. A missing order code
        // becomes an empty string.
        return rows.Select(e => new FranchiseReturnFeeDebt(
            e.OrderId!.Value, e.OrderCode ?? string.Empty, e.AgencyId, e.Amount, e.Id)).ToList();
    }

    /// <summary>Đơn nào trong số ids là đơn bưu cục-nhượng-quyền mình là bên GỬI.</summary>
    public async Task<HashSet<int>> FindFranchiseSellerOrderIdsAsync(IReadOnlyCollection<int> orderIds)
    {
        if (orderIds.Count == 0) return [];

        var franchise = await FranchiseWalletAgencyIdsAsync();
        if (franchise.Count == 0) return [];

        var ids = orderIds.ToList();
        var query = _orderRepo.Query().AsNoTracking().Where(o =>
            ids.Contains(o.Id)
            && o.SellerAgencyId != null
            && franchise.Contains(o.SellerAgencyId.Value));

        // Chỉ đơn tạo từ ngày bắt đầu ví trở đi.
        if (await _ledger.LoadStartDateAsync() is { } cutoffDate)
        {
            // The time part of the start date is dropped, and that midnight is read at
            // FranchiseSettlementRules.VietnamOffset. Kind is set to Unspecified because the
            // DateTimeOffset constructor throws when a Utc or Local kind disagrees with the
            // offset. Without a start date no cutoff applies.
            var cutoff = new DateTimeOffset(
                DateTime.SpecifyKind(cutoffDate.Date, DateTimeKind.Unspecified),
                FranchiseSettlementRules.VietnamOffset);
            query = query.Where(o => o.CreatedTime >= cutoff);
        }

        return (await query.Select(o => o.Id).ToListAsync()).ToHashSet();
    }

    /// <summary>
    /// An agency counts only if its wallet is enabled in the ledger and its AgencyType is
    /// NhanQuyen. An empty enabled list returns before the agency query runs.
    /// </summary>
    private async Task<HashSet<int>> FranchiseWalletAgencyIdsAsync()
    {
        var enabled = await _ledger.LoadWalletEnabledAgencyIdsAsync();
        if (enabled.Count == 0) return [];

        var ids = await _agencyRepo.Query().AsNoTracking()
            .Where(a => enabled.Contains(a.Id) && a.AgencyType == Lada.Framework.Data.Domains.Categories.AgencyType.NhanQuyen)
            .Select(a => a.Id)
            .ToListAsync();
        return ids.ToHashSet();
    }

    // ====== Helpers ======

    private async Task<List<FranchiseReturnFeeDebtItem>> ToItemsAsync(List<FranchiseWalletEntry> rows)
    {
        // Names are fetched in at most three batched queries, one each for agencies, orders and
        // slips, and each query is skipped when it has no keys.
        var agencyIds = rows.Select(r => r.AgencyId).Distinct().ToList();
        // The agency name falls back from Name to Code to the id as text.
        var agencies = agencyIds.Count == 0
            ? new Dictionary<int, string>()
            : await _agencyRepo.QueryAll().AsNoTracking()
                .Where(a => agencyIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name ?? a.Code ?? a.Id.ToString());

        var orderIds = rows.Where(r => r.OrderId != null).Select(r => r.OrderId!.Value).Distinct().ToList();
        // Customers are keyed by order id through an orders-customers join. An order without a
        // matching customer row leaves both customer fields null.
        var customers = orderIds.Count == 0
            ? new Dictionary<int, (int CustomerId, string FullName)>()
            : (await _orderRepo.QueryAll().AsNoTracking()
                    .Where(o => orderIds.Contains(o.Id))
                    .Join(_customerRepo.QueryAll().AsNoTracking(), o => o.CustomerId, c => c.Id,
                        (o, c) => new { o.Id, o.CustomerId, c.FullName })
                    .ToListAsync())
                .ToDictionary(x => x.Id, x => (x.CustomerId, x.FullName));

        var slipIds = rows.Where(r => r.DebtSlipId != null).Select(r => r.DebtSlipId!.Value).Distinct().ToList();
        var slips = slipIds.Count == 0
            ? new Dictionary<int, string>()
            : await _slipRepo.QueryAll().AsNoTracking()
                .Where(s => slipIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Code);

        // Items keep the input order, and SettleOutsideAsync relies on this when it takes the
        // first item. The closing user is shown only for Collected or Cancelled rows, and Reason
        // becomes Note only for Cancelled rows.
        return rows.Select(e => new FranchiseReturnFeeDebtItem
        {
            EntryId = e.Id,
            AgencyId = e.AgencyId,
            AgencyName = agencies.TryGetValue(e.AgencyId, out var agencyName) ? agencyName : null,
            OrderId = e.OrderId,
            OrderCode = e.OrderCode,
            CustomerId = e.OrderId != null && customers.TryGetValue(e.OrderId.Value, out var c)
                ? c.CustomerId : null,
            CustomerName = e.OrderId != null && customers.TryGetValue(e.OrderId.Value, out var c2)
                ? c2.FullName : null,
            Amount = e.Amount,
            Status = e.DebtStatus ?? FranchiseReturnFeeDebtStatus.Open,
            StatusName = FranchiseWalletRules.DebtStatusName(e.DebtStatus),
            EventAt = e.EventAt,
            Basis = e.Basis,
            SlipId = e.DebtSlipId,
            SlipCode = e.DebtSlipId != null && slips.TryGetValue(e.DebtSlipId.Value, out var code) ? code : null,
            OffsetOrderId = e.DebtOffsetOrderId,
            ClosedAt = e.DebtClosedAt,
            ClosedByUserName = e.DebtStatus is FranchiseReturnFeeDebtStatus.Collected or FranchiseReturnFeeDebtStatus.Cancelled
                ? e.UpdatedByUserName : null,
            Note = e.DebtStatus == FranchiseReturnFeeDebtStatus.Cancelled ? e.Reason : null,
        }).ToList();
    }
}
