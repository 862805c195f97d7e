/*
 * Holds the repositories and services shared by all parts of the return-fee debt service, and
 * answers two reads: a permission-filtered search and the list of debts held by one slip. DebtRows
 * is the common base for reads, limited to return-fee debts linked to an order whose wallet entry
 * is neither cancelled nor reconciled. The other parts filter it further by debt status and slip.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Sổ nợ cước trả hàng hậu thu của bưu cục nhượng quyền (<see cref="FranchiseWalletEntryType.ReturnFeeDebt"/>).
/// </summary>
public partial class FranchiseReturnFeeDebtService : IFranchiseReturnFeeDebtService
{
    /// <summary>
    /// Search results are capped at this many rows, keeping the newest by event time.
    /// </summary>
    private const int ListLimit = 1000;

    private readonly IRepository<FranchiseWalletEntry> _entryRepo;
    private readonly IRepository<Order> _orderRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Crm.Customer> _customerRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Categories.Agency> _agencyRepo;
    private readonly IRepository<Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip> _slipRepo;
    private readonly IFranchiseWalletService _wallets;
    private readonly IFranchiseLedgerService _ledger;
    private readonly ILogger<FranchiseReturnFeeDebtService> _logger;
    /// <summary>
    /// Supplies the current time for reservation and closing stamps. When no clock is injected,
    /// DateTimeHelper.CurrentTime is used.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public FranchiseReturnFeeDebtService(
        IRepository<FranchiseWalletEntry> entryRepo,
        IRepository<Order> orderRepo,
        IRepository<Lada.Framework.Data.Domains.Crm.Customer> customerRepo,
        IRepository<Lada.Framework.Data.Domains.Categories.Agency> agencyRepo,
        IRepository<Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip> slipRepo,
        IFranchiseWalletService wallets,
        IFranchiseLedgerService ledger,
        ILogger<FranchiseReturnFeeDebtService> logger,
        Func<DateTimeOffset>? clock = null)
    {
        _entryRepo = entryRepo;
        _orderRepo = orderRepo;
        _customerRepo = customerRepo;
        _agencyRepo = agencyRepo;
        _slipRepo = slipRepo;
        _wallets = wallets;
        _ledger = ledger;
        _logger = logger;
        _clock = clock ?? DateTimeHelper.CurrentTime;
    }

    /// <summary>Các dòng nợ (chưa thu + đã thu), chưa giới hạn bưu cục.</summary>
    private IQueryable<FranchiseWalletEntry> DebtRows() => _entryRepo.Query().Where(e =>
        e.EntryType == FranchiseWalletEntryType.ReturnFeeDebt
        && e.OrderId != null
        && e.Status != FranchiseWalletEntryStatus.Cancelled
        && e.Status != FranchiseWalletEntryStatus.Reconciled);

    public async Task<InternalPriceResult<List<FranchiseReturnFeeDebtItem>>> SearchAsync(
        int? agencyId, int? customerId, FranchiseReturnFeeDebtStatus? status,
        InternalPriceActor actor)
    {
        var access = await _wallets.GetAccessAsync(actor.UserId);

        // Bưu cục chỉ xem nợ của chính mình.
        int? target = agencyId is > 0 ? agencyId : null;
        // An agency id of zero or less means no filter. Users who cannot see all agencies are
        // pinned to their own: with own agency 7, a request for 9 is forbidden and a request
        // without an agency becomes 7. Users with neither right are forbidden.
        if (!access.CanSeeAll)
        {
            if (!access.CanViewOwn)
                return InternalPriceResult<List<FranchiseReturnFeeDebtItem>>.Forbidden(
                    "Tài khoản chưa gắn với bưu cục nhượng quyền nào.");
            if (target != null && target != access.OwnAgencyId)
                return InternalPriceResult<List<FranchiseReturnFeeDebtItem>>.Forbidden(
                    "Bưu cục chỉ xem được đơn nợ cước của chính mình.");
            target = access.OwnAgencyId;
        }

        var query = DebtRows().AsNoTracking();
        if (target != null) query = query.Where(e => e.AgencyId == target.Value);

        // Open also matches rows whose debt status was never set. With no status given, the
        // default covers null, Open and Reserved, which is every debt not yet closed.
        if (status is FranchiseReturnFeeDebtStatus.Open)
            query = query.Where(e => e.DebtStatus == null
                                     || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open);
        else if (status != null)
            query = query.Where(e => e.DebtStatus == status);
        else
            // Mặc định: các khoản chưa thu.
            query = query.Where(e => e.DebtStatus == null
                                     || e.DebtStatus == FranchiseReturnFeeDebtStatus.Open
                                     || e.DebtStatus == FranchiseReturnFeeDebtStatus.Reserved);

        // The customer filter is an order-id subquery run in the database rather than a loaded
        // list.
        if (customerId is > 0)
        {
            var orderIds = _orderRepo.Query().Where(o => o.CustomerId == customerId.Value).Select(o => o.Id);
            query = query.Where(e => orderIds.Contains(e.OrderId!.Value));
        }

        // Rows are sorted newest event first, with ties broken by the highest entry id, so the cap
        // drops the oldest rows.
        var rows = await query.OrderByDescending(e => e.EventAt).ThenByDescending(e => e.Id)
            .Take(ListLimit).ToListAsync();
        return InternalPriceResult<List<FranchiseReturnFeeDebtItem>>.Ok(await ToItemsAsync(rows));
    }

    /// <summary>Nợ mà một phiếu đã đưa vào. Tra theo <c>DebtSlipId</c>, con số đã chốt trên dòng nợ.</summary>
    public async Task<List<FranchiseReturnFeeDebtItem>> ListBySlipAsync(int slipId)
    {
        // A non-positive slip id returns an empty list without a query. Rows are ordered by the
        // order they offset, then by entry id.
        if (slipId <= 0) return [];
        var rows = await DebtRows().AsNoTracking().Where(e => e.DebtSlipId == slipId)
            .OrderBy(e => e.DebtOffsetOrderId).ThenBy(e => e.Id).ToListAsync();
        return await ToItemsAsync(rows);
    }
}
