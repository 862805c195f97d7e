/*
 * Lists orders that still await reconciliation, summarizes customer accounts for the user's unit,
 * and builds a payment reconciliation for one customer. The two listing methods filter and sort EF
 * Core queries, then hand them to SmartTableResult.GetAsync for projection. The payment method
 * walks each reconcilable order of the customer and pushes purchase, item-price and state updates
 * through papapWebRequestExecutor. After each push it recomputes BalanceDue from the order, then
 * records the final balance as one Reconciliationable line. The sum of those balances is posted
 * once as a single total, and the built Reconciliation is returned to the caller.
 */
using Dapper;
using Lada.Framework.Cores.Executors;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Users;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Services;
using Lada.Framework.Services.Users;
using Soldevel.BackEnd.Apis.Requests.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Tasks;
using Soldevel.BackEnd.Infrastructures.Executors.Finances;
using Soldevel.BackEnd.Infrastructures.Purchases;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public class ReconciliationService(
    LadaDbContext dbContext,
    IUserService userService,
    IOrderService orderService,
    IDapperManager dapperManager,
    IPapapWebRequestExecutor papapWebRequestExecutor,
    CalculationExecutor calculationExecutor)
    : IReconciliationService
{
    public async Task<SmartTableResult<ReconciliableOrderItem>> GetReconciliableOrdersSmartTableAsync(
        int userId,
        ReconciliationType? reconciliationType,
        SmartTableParam param)
    {
        var orders = dbContext.Orders
            .Where(m => m.IsCancelled == false)
            .Include(m => m.Reconciliations)
            .AsQueryable();

        // When a type is given, any order that already has a reconciliation of that type is
        // dropped. For example, asking for Payment hides every order with at least one Payment
        // reconciliation.
        if (reconciliationType.HasValue == true)
            orders = orders.Where(m => m.Reconciliations.Any(n => n.ReconciliationType == reconciliationType) == false);
        // Searching only works on the customerName column. Any other SearchColumn value is
        // ignored.
        if (param.SearchColumn == "customerName" && string.IsNullOrWhiteSpace(param.SearchValue) == false)
            orders = orders.Where(m => m.Customer.Name.Contains(param.SearchValue!));

        // Sort keys are matched as exact strings, including the " desc" suffix. Any other value,
        // including null, falls back to the highest Id first.
        if (param.SortColumn == "customerName") orders = orders.OrderBy(m => m.Customer.Name);
        else if (param.SortColumn == "customerName desc") orders = orders.OrderByDescending(m => m.Customer.Name);
        else if (param.SortColumn == "orderNumber") orders = orders.OrderBy(m => m.OrderNumber);
        else if (param.SortColumn == "orderNumber desc") orders = orders.OrderByDescending(m => m.OrderNumber);
        else orders = orders.OrderByDescending(m => m.Id);

        var result = await SmartTableResult<ReconciliableOrderItem>.GetAsync(orders, param,
            m => new ReconciliableOrderItem
            {
                Id = m.Id,
                OrderDate = m.OrderDate,
                OrderNumber = m.OrderNumber,
                BusinessNumber = m.BusinessNumber,
                Customer = m.Customer,
                Sales = m.Sales,
                Manager = m.Manager,
                PaymentAmount = m.PaymentAmount,
                State = m.State,
                Pending = SettlementExecutor.GetPending(m, m.Reconciliations)
            });

        // This filter runs in memory on the Data that GetAsync already built. It removes rows
        // whose Pending is zero or less and leaves every other property of result as GetAsync set
        // it.
        result.Data = result.Data.Where(m => m.Pending > 0).ToHashSet();
        return result;
    }

    public async Task<SmartTableResult<CustomerReconciliationSummaryItem>> GetCustomerSummarySmartTableAsync(
        int sessionId,
        SmartTableParam param)
    {
        var user = await userService.GetBySessionIdAsync(sessionId);
        // The range for the account query starts at the StartDate of this unit's latest period,
        // chosen by StartDate, and ends at today's date with the time part dropped.
        var unitPeriod = dbContext.UnitPeriods
            .Where(m => m.Unit! == user.Unit!)
            .OrderByDescending(m => m.StartDate)
            .FirstOrDefault();
        return await AccountService.GetCustomerAccountsAsync(
            dbContext, dapperManager, user.Unit!, param, unitPeriod!.StartDate, DateTime.Now.Date);
    }

    public async Task<Reconciliation> AddPaymentAsync(
        int sessionId,
        AddBankTransactionRequest request)
    {
        var user = await userService.GetBySessionIdAsync(sessionId);
        // FirstAsync throws if no customer has the requested id.
        var customer = await dbContext.Customers.FirstAsync(m => m.Id == request.CustomerId);
        // Picks the newest period by StartDate across all UnitPeriods, with no filter on unit.
        // FirstAsync throws if the table is empty.
        var unitPeriod = await dbContext.UnitPeriods.OrderByDescending(m => m.StartDate).FirstAsync();

        var reconciliation = new Reconciliation
        {
            ReconciliationDate = DateTime.Now,
            ReconciliationType = ReconciliationType.Payment,
            ReconciliationState = ReconciliationState.Undone,
            Customer = customer,
            PaymentMethod = request.PaymentMethod,
            UnitPeriod = unitPeriod,
            Manager = user,
            Notes = request.Sender,
            Reconciliationables = []
        };

        // Running int sum of each order's final BalanceDue. It is posted as the payment total
        // after the loop.
        var total = 0;
        var ordersQueryable = dbContext.Orders.Where(m => m.CustomerId == request.CustomerId).AsQueryable();
        var orders = await orderService.GetListAsync(ordersQueryable);
        var reconciliableItems = orders.GetManagerReconciliableItems();
        foreach (var reconciliableItem in reconciliableItems)
        {
            var order = reconciliableItem.Order;
            // Only orders that still owe money get the purchase, price and state pushes. Any other
            // order adds its BalanceDue to the total unchanged.
            if (reconciliableItem.BalanceDue > 0)
            {
                var purchaseCreationRequest = new PurchaseCreationFromOrderRequest(
                    OrderId: order.Id,
                    NewPurchases: [
                        new()
                        {
                            PurchaseType = PurchaseType.General,
                            MallId = 1,
                            ClickItemId = 1
                        }
                    ]);

                // Asks the remote side to create one General purchase for the order. The balance
                // is then recomputed from the order object.
                papapWebRequestExecutor.Initialize($"/order/{purchaseCreationRequest.OrderId}")
                    .Send(HttpMethod.Put, purchaseCreationRequest);

                reconciliableItem.BalanceDue = OrderExecutor.GetBalanceDue(order);

                if (reconciliableItem.BalanceDue > 0)
                    foreach (var purchaseItem in order.PurchaseItems?.Where(m => m.PurchaseItemType == PurchaseItemType.General) ?? [])
                    {
                        // The price comes from the customer's name, grade and the item's color. A
                        // null price skips the item. GradeType or ColorType being null makes
                        // .Value throw.
                        var unitPrice = calculationExecutor.GetPurchaseUnitPrice(
                            customer.Name, customer.GradeType!.Value, purchaseItem.ColorType!.Value);
                        if (unitPrice != null)
                        {
                            var purchaseCalculatedRequest = new PurchaseCalculatedRequest(
                                OrderItemId: purchaseItem.OrderItemId!.Value,
                                YarnType: purchaseItem.YarnType,
                                ColorType: purchaseItem.ColorType,
                                WhiteYarnType: purchaseItem.WhiteYarnType,
                                UnitPrice: (decimal)unitPrice,
                                VatRatio: 1.1M);

                            papapWebRequestExecutor.Initialize($"/order/{order.Id}/order-item/{purchaseItem.OrderItemId}/")
                                .Send(HttpMethod.Put, purchaseCalculatedRequest);

                            reconciliableItem.BalanceDue = OrderExecutor.GetBalanceDue(order);
                        }
                    }

                // The Confirmed state is requested only when the balance has reached exactly zero.
                if (reconciliableItem.BalanceDue == 0)
                {
                    papapWebRequestExecutor.Initialize($"/order/{order.Id}/state")
                        .Send(HttpMethod.Patch, new OrderStateChangedRequest(OrderState.Confirmed, null));
                    reconciliableItem.BalanceDue = OrderExecutor.GetBalanceDue(order);
                }
            }
            total += reconciliableItem.BalanceDue;

            // Each line keeps the order's id and numbers but leaves the Order navigation null.
            // OrderOriginalPath is set to "None", and the line's Amount is the order's balance
            // after all the pushes above.
            var reconciliationable = new Reconciliationable
            {
                OrderIdForPath = order.Id,
                OrderOriginalPath = "None",
                Order = null,
                OrderNumber = order.OrderNumber,
                BusinessNumber = order.BusinessNumber,
                Reconciliation = reconciliation,
                Amount = reconciliableItem.BalanceDue
            };
            reconciliation.Reconciliationables!.Add(reconciliationable);
        }

        // The total is posted once, after all orders are processed, even when it is zero or no
        // orders matched.
        papapWebRequestExecutor.Initialize($"/finance/reconciliation-from-manager")
            .Send(HttpMethod.Post, new ReconciliationFromManagerRequest(total));

        return reconciliation;
    }
}
