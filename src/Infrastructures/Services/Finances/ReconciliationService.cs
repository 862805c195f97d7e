using AutoMapper;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Service để quản lý đối soát và báo cáo
/// </summary>
public partial class ReconciliationService : IReconciliationService
{
    private readonly IRepository<Reconciliation> _reconciliationRepository;
    private readonly IRepository<ReconciliationOrder> _reconciliationOrderRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderFin> _orderFinRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Wallet> _walletRepository;
    private readonly IRepository<Transaction> _transactionRepository;
    private readonly IOrderTrackService _orderTrackService;
    private readonly IUserService _userService;
    private readonly IRepository<CustomerCoManager> _coManagerRepository;
    private readonly IReconciliationVisibilityResolver _visibilityResolver;
    private readonly Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseReturnFeeDebtService? _franchiseDebts;

    public ReconciliationService(
        IRepository<Reconciliation> reconciliationRepository,
        IRepository<ReconciliationOrder> reconciliationOrderRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderFin> orderFinRepository,
        IRepository<Customer> customerRepository,
        IRepository<Wallet> walletRepository,
        IRepository<Transaction> transactionRepository,
        IOrderTrackService orderTrackService,
        IUserService userService,
        IRepository<CustomerCoManager> coManagerRepository,
        IReconciliationVisibilityResolver visibilityResolver,
        Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseReturnFeeDebtService? franchiseDebts = null)
    {
        _franchiseDebts = franchiseDebts;
        _reconciliationRepository = reconciliationRepository;
        _reconciliationOrderRepository = reconciliationOrderRepository;
        _orderRepository = orderRepository;
        _orderFinRepository = orderFinRepository;
        _customerRepository = customerRepository;
        _walletRepository = walletRepository;
        _transactionRepository = transactionRepository;
        _orderTrackService = orderTrackService;
        _userService = userService;
        _coManagerRepository = coManagerRepository;
        _visibilityResolver = visibilityResolver;
    }

    /// <summary>
    /// Kiểm tra user có quyền truy cập khách hàng: NV CS chính hoặc NV đồng quản lý nằm trong phạm vi user.
    /// </summary>
    private async Task<bool> CoQuyenTruyCapKhachHangAsync(int customerManagerId, int customerId, int userId)
    {
        var v = await _visibilityResolver.ResolveAsync(userId);
        if (v.Unrestricted) return true;
        if (v.IsEmpty) return false;

        var visibleIds = v.VisibleStaffIds.ToList();
        if (visibleIds.Contains(customerManagerId)) return true;

        var coAllowed = await _coManagerRepository.Query()
            .AnyAsync(cm => cm.CustomerId == customerId && visibleIds.Contains(cm.UserId) && !cm.IsDeleted);
        return coAllowed;
    }


    /// <summary>
    /// Tìm kiếm khách hàng để đối soát (SmartTable)
    /// </summary>
    public async Task<SmartTableResult<CustomerReconciliationSummaryItem>> SearchCustomersForReconciliation(
        SmartTableParam param, 
        int userId)
    {
        return await GetCustomerSummaryAsync(param, userId);
    }

    /// <summary>
    /// Tìm kiếm đơn hàng có thể đối soát (SmartTable)
    /// </summary>
    public async Task<SmartTableResult<ReconciliableOrderItem>> SearchReconciliableOrders(
        SmartTableParam param,
        int userId,
        ReconciliationType? reconciliationType = null)
    {
        return await GetReconciliableOrdersAsync(param, reconciliationType, userId);
    }
}
