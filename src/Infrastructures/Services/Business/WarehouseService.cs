/*
 * Runs the warehouse side of order handling: finding drivers, listing the orders each driver
 * brings in, and checking parcels in at a branch. The listing methods call stored procedures and
 * plain SQL through Dapper on the shared connection, then stitch child rows onto each order in
 * memory. Inbound works through Entity Framework repositories one order at a time. Each order gets
 * its own transaction, which also carries the franchise ledger calls, so a rejected fee lock or
 * delivery check undoes only that order. A summary of successes and failures is built at the end.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Warehouse;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Warehouses;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public class WarehouseService : IWarehouseService
    {
        /// <summary>
        /// Dapper works on this connection, which is shared by the stored-procedure and inline SQL
        /// reads. The transactional writes in Inbound go through the repositories instead.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly IRepository<OrderOps> _orderOpsRepository;
        private readonly IRepository<Order> _orderRepository;
        private readonly IUserService _userService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IUnifiedMediaService _unifiedMediaService;
        /// <summary>
        /// Decides whether the wallet/franchise rules apply during Inbound, and records fee locks
        /// and return events inside each order's transaction.
        /// </summary>
        private readonly IFranchiseLedgerService _franchiseLedger;
        public WarehouseService(
            IDbConnection dbConnection,
            IRepository<OrderOps> orderOpsRepository,
            IRepository<Order> orderRepository,
            IOrderTrackService orderTrackService,
            IUserService userService,
            IUnifiedMediaService unifiedMediaService,
            IFranchiseLedgerService franchiseLedger)
        {
            _franchiseLedger = franchiseLedger;
            _dbConnection = dbConnection;
            _orderOpsRepository = orderOpsRepository;
            _orderRepository = orderRepository;
            _userService = userService;
            _orderTrackService = orderTrackService;
            _unifiedMediaService = unifiedMediaService;
        }

        /// <summary>
        /// Pages drivers for an agency through the Inbound_GetDrivers procedure, passing the
        /// keyword through even when it is null. Any exception is caught, so callers get an empty
        /// list rather than an error when the query fails.
        /// </summary>
        public async Task<List<DriverInfoItem>> SearchDriversAsync(int agencyId, string? keyword = null, int pageNumber = 1, int pageSize = 10)
        {
            var drivers = new List<DriverInfoItem>();
            var procName = "Inbound_GetDrivers";

            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@AgencyId", agencyId);
                parameters.Add("@Keyword", keyword);
                parameters.Add("@PageNumber", pageNumber);
                parameters.Add("@PageSize", pageSize);

                // The procedure's columns are mapped onto DriverInfoItem by name.
                var result = await _dbConnection.QueryAsync<DriverInfoItem>(procName, parameters, commandType: CommandType.StoredProcedure);
                drivers = result.ToList();
            }
            catch (Exception ex)
            {
                var error = ex.Message;
            }

            return drivers;
        }

        /// <summary>
        /// Builds a page of orders tied to one driver, each with its media, packages, addresses,
        /// sales user name and total declared package weight. Any failure is caught and whatever
        /// orders were read so far are returned, possibly with children not yet attached.
        /// </summary>
        public async Task<List<InboundOrderItem>> GetInboundOrdersByDriversAsync(int userId, int pageNumber = 1, int pageSize = 10)
        {
            var orders = new List<InboundOrderItem>();
            var procName = "Inbound_GetOrderByDriver";
            try
            {
                var parameters = new DynamicParameters();
                parameters.Add("@UserId", userId);
                parameters.Add("@PageNumber", pageNumber);
                parameters.Add("@PageSize", pageSize);

                // The grid readers below must run in the order the procedure emits its result
                // sets: orders, media, packages, addresses. Reading out of order would map columns
                // onto the wrong types.
                var mutiple = await _dbConnection.QueryMultipleAsync(procName, parameters, commandType: CommandType.StoredProcedure);
                orders = mutiple.Read<InboundOrderItem>().AsList();
                var media = mutiple.Read<MediaItem>().AsList();
                var packages = mutiple.Read<OrderPackageItem>().AsList();
                var address = mutiple.Read<OrderAddressItem>().AsList();

                if (media.Any())
                {
                    // Each stored path is swapped for a URL one at a time, awaiting each call, so
                    // the cost grows with the number of media rows.
                    foreach (var m in media)
                    {
                        m.Path = await _unifiedMediaService.GetUrlBySystemPathAsync(m.Path);
                    }
                }

                var saleIds = orders.Select(i=>i.SaleId).ToList();
                var users = new List<StaffItem>();
                if(saleIds != null && saleIds.Any())
                {
                    // Sales users for the whole page are loaded in one batch call rather than one
                    // call per order.
                    users = await _userService.GetByListIdAsync(saleIds);
                }

                var orderIds = orders.Select(o => o.Id).ToList();
                // With no orders, the extra query is skipped, because an IN over an empty list is
                // not sent. Otherwise the grams of non-deleted packages are summed per order. For
                // example, packages of 300 and 700 on order 12 give {12: 1000}. GROUP BY makes
                // each OrderId unique, so ToDictionary cannot hit a duplicate key.
                var weightByOrder = orderIds.Count == 0
                    ? new Dictionary<int, int>()
                    : await _dbConnection.QueryAsync<(int OrderId, int DeclaredWeight)>(
                        "SELECT OrderId, SUM(SubTotalWeight) FROM OrderPackage WHERE OrderId IN @orderIds AND IsDeleted = 0 GROUP BY OrderId",
                        new { orderIds }
                    ).ContinueWith(t => t.Result.ToDictionary(w => w.OrderId, w => w.DeclaredWeight));

                foreach (var order in orders)
                {
                    // Orders with SaleId 0 or below keep their SaleUserName untouched.
                    if (order.SaleId > 0)
                    {
                        var user = users.FirstOrDefault(s => s.Id == order.SaleId);
                        if (user != null && user.Id > 0)
                        {
                            order.SaleUserName = user.UserName;
                        }
                    }
                    order.MediaFiles = media.FindAll(m => m.OrderId == order.Id);
                    order.OrderPackages = packages.FindAll(p => p.OrderId == order.Id);
                    order.OrderAddresses = address.FindAll(a => a.OrderId == order.Id);
                    // Orders with no live packages get 0 instead of being left unset.
                    order.DeclaredWeightGram = weightByOrder.TryGetValue(order.Id, out var declared) ? declared : 0;
                }
            } 
            catch (Exception ex)
            {
                var error = ex.Message;
            }
            return orders;
        }
        /// <summary>
        /// Checks a batch of orders in at the caller's agency. Each order goes through its own
        /// transaction, and a failed order does not stop the others. The exception is a failed
        /// repository update, which returns at once. Orders committed before that point stay
        /// committed. If OrderIds is null or empty, the result comes back untouched.
        /// </summary>
        public async Task<InboundResult> Inbound(InboundModel model)
        {
            var result = new InboundResult();

            if (model.OrderIds != null && model.OrderIds.Any())
            {
                // Only IDs that exist as OrderOps rows go on. Unknown IDs are dropped without
                // notice, and the call fails only when none match.
                var orderOpsList = await _orderOpsRepository.Query()
                    .Where(c => model.OrderIds.Contains(c.Id))
                    .ToListAsync();

                if (orderOpsList == null || !orderOpsList.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = "Không tìm thấy đơn hàng yêu cầu";
                    return result;
                }

                var validOrderIds = orderOpsList.Select(o => o.Id).ToList();

                var orders = await _orderRepository.Query().AsNoTracking()
                    .Where(c => validOrderIds.Contains(c.Id))
                    .ToListAsync();

                if (orders == null || !orders.Any())
                {
                    result.Result = Result.Fail;
                    result.Message = "Không tìm thấy đơn hàng yêu cầu";
                    return result;
                }

                // The receiving agency comes from the user performing the inbound, not from the
                // orders.
                var agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);

                var walletEnabledAgencies = await _franchiseLedger.LoadWalletEnabledAgencyIdsAsync();
                // This is true whenever any agency has wallets enabled, whether or not the
                // receiving agency is one of them.
                var receiverIsWalletAgency = walletEnabledAgencies.Count > 0;
                // The franchise lookup is skipped entirely when no agency uses wallets.
                var receiverIsFranchise = receiverIsWalletAgency &&
                                          await _franchiseLedger.IsFranchiseAgencyAsync(agencyId);

                // Keeps only positive order IDs and weights, and the last entry wins for repeated
                // IDs. For example, [{5,1000},{5,1200},{6,0}] becomes {5:1200}.
                var declaredWeights = (model.Weights ?? new List<InboundWeightModel>())
                    .Where(w => w.OrderId > 0 && w.WeightGram > 0)
                    .GroupBy(w => w.OrderId)
                    .ToDictionary(g => g.Key, g => g.Last().WeightGram);

                var failures = new List<string>();

                foreach (var item in orderOpsList)
                {
                    var orderOps = item;
                    var order = orders.FirstOrDefault(o => o.Id == orderOps.Id);
                    // The lookup is AsNoTracking, so a row that vanished between the two queries
                    // ends the whole call here, before any later order is handled.
                    if (order == null || order.Id <= 0)
                    {
                        result.Result = Result.Fail;
                        result.Message = "Không tìm thấy đơn hàng yêu cầu: " + orderOps.Id;
                        return result;
                    }

                    var api = new InboundOrderResult
                    {
                        OrderId = orderOps.Id,
                        OrderCode = order.Code,
                    };
                    // Added before processing, so every order shows up in result.Orders with its
                    // Ok flag, including failures.
                    result.Orders.Add(api);

                    var status = orderOps.Status;
                    // Delivered, incomplete and returned-to-sender orders received by a
                    // non-franchise agency with wallets in use are treated as returns confirmed at
                    // inbound.
                    var isFranchiseInbound = receiverIsWalletAgency && !receiverIsFranchise &&
                                             status is OrderStatus.Delivered or OrderStatus.Incomplete or OrderStatus.ReturnToSenderSuccess;
                    var returnAtInbound = isFranchiseInbound;

                    await using (var transaction = _orderOpsRepository.BeginTransaction())
                    {
                        // The ledger calls below receive this scope, which is built over the same
                        // transaction. That lets a rollback also undo their work.
                        await using var inboundScope = new FranchiseLedgerScope(transaction);

                        try
                        {
                            // A non-franchise receiver locks the official fee first, using the
                            // caller's declared weight for the order when present and null
                            // otherwise. The ledger is left to decide the weight in the null case.
                            if (receiverIsWalletAgency && !receiverIsFranchise)
                            {
                                var feeLock = await _franchiseLedger.LockOfficialFeeAtInboundAsync(
                                    orderOps.Id,
                                    agencyId,
                                    declaredWeights.TryGetValue(orderOps.Id, out var declaredGram) ? declaredGram : null,
                                    inboundScope);

                                if (feeLock.Error != null)
                                {
                                    await transaction.RollbackAsync();
                                    api.Ok = false;
                                    api.Reason = feeLock.Error;
                                    failures.Add($"{order.Code} — {feeLock.Error}");
                                    // Only this order is rolled back and skipped. Its reason is
                                    // collected for the summary message.
                                    continue;
                                }

                                api.OfficialFee = feeLock.OfficialFee;
                                api.OfficialChargeWeightGram = feeLock.WeightGram;
                                api.CodBelowFeeHold = feeLock.CodBelowFeeHold;
                            }
                            else if (receiverIsWalletAgency)
                            {
                                // A franchise receiver instead asks the ledger whether it may take
                                // this order in as the delivery agency.
                                var check = await _franchiseLedger.CheckInboundByDeliveryAgencyAsync(orderOps.Id, agencyId, inboundScope);
                                if (!check.Ok)
                                {
                                    await transaction.RollbackAsync();
                                    api.Ok = false;
                                    api.Reason = check.Reason;
                                    failures.Add($"{order.Code} — {check.Reason}");
                                    continue;
                                }

                                // WouldBlock does not stop the inbound. The reason is passed back
                                // to the caller as a warning.
                                if (check.WouldBlock)
                                {
                                    api.Reason = check.Reason;
                                }
                            }

                            orderOps.Status = OrderStatus.Inbounding;
                            orderOps.PhysicalStatus = OrderPhysicalStatus.BranchReceipttedOrder;
                            orderOps.AgencyId = agencyId;
                            orderOps.PicId = model.UpdatedBy;
                            orderOps.PicUserName = model.UpdatedByUserName;
                            // The cast assumes UpdateUpdation returns the same OrderOps instance
                            // type.
                            orderOps = (OrderOps)orderOps.UpdateUpdation(model.UpdatedBy, model.UpdatedByUserName);
                            var updated = await _orderOpsRepository.UpdateAsync(orderOps);
                            // A zero row count aborts the whole batch with an error, not just this
                            // order.
                            if (updated <= 0)
                            {
                                await transaction.RollbackAsync();
                                result.Result = Result.Error;
                                result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                                return result;
                            }

                            // Adds a sorting-centre tracking entry named after the physical status
                            // just set.
                            var orderTrack = new OrderTrackModel()
                            {
                                OrderId = orderOps.Id,
                                OrderCode = order.Code,
                                Name = EnumHelper.GetDescription(OrderPhysicalStatus.BranchReceipttedOrder),
                                OrderTrackType = OrderTrackType.Order,
                                TrackActionType = TrackActionType.SortingCentre,
                                PicId = model.UpdatedBy,
                                PicUserName = model.UpdatedByUserName,
                                UpdatedBy = model.UpdatedBy,
                                UpdatedByUserName = model.UpdatedByUserName,
                                ActionSource = ActionSource.AdminSite,
                                PhoneContact = ""
                            };

                            // The track result is not checked, so a failed track write still lets
                            // the order commit.
                            var ordertrackResult = await _orderTrackService.CreateAsync(orderTrack);

                            if (receiverIsWalletAgency)
                            {
                                // Orders matched as franchise inbound get a confirmed return.
                                // Every other wallet-mode inbound only requests a return.
                                var hoanEvent = returnAtInbound ? WalletEventType.ConfirmReturn : WalletEventType.RequestReturn;
                                await _franchiseLedger.OnOrderEventAsync(
                                    orderOps.Id,
                                    hoanEvent,
                                    model.UpdatedBy,
                                    model.UpdatedByUserName,
                                    agencyId,
                                    inboundScope);
                            }

                            // Commit happens only after the status update, the tracking entry and
                            // the ledger event all succeed.
                            await transaction.CommitAsync();
                            api.Ok = true;
                        }
                        catch (Exception ex)
                        {
                            // The error text replaces the message and marks the result as Error,
                            // and the loop goes on to the next order.
                            await transaction.RollbackAsync();
                            api.Ok = false;
                            api.Reason = "Lỗi hệ thống khi nhập kho";
                            result.Result = Result.Error;
                            result.Message = ex.ToString();
                        }
                    }
                }

                // The summary only replaces the message when no exception set Error first. For
                // example, 3 orders with one fee-lock failure give a count of 2/3, followed by the
                // failed order's code and reason.
                if (failures.Count > 0 && result.Result == Result.Success)
                {
                    var okCount = result.Orders.Count(o => o.Ok);
                    result.Result = Result.Fail;
                    result.Message = $"Đã nhập kho {okCount}/{result.Orders.Count} đơn. Chưa nhập: {string.Join("; ", failures)}";
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true only for three transitions. To AfterDelivered, the order must be
        /// AssignToDriving in both status and physical status. To AssignToDriving or Inbounding, it
        /// must be AfterDelivered and physically WaitingForPickup or FailedLogisticHold. Every
        /// other target status, and any status not listed, gives false.
        /// </summary>
        private bool ValidateUpdateStatus(OrderStatus currentStatus, OrderPhysicalStatus currentPhysicalStatus, OrderStatus newStatus, OrderPhysicalStatus newPhysicalStatus)
        {
            bool res = false;
            switch (newStatus)
            {
                case OrderStatus.AfterDelivered:
                    if (currentStatus == OrderStatus.AssignToDriving && currentPhysicalStatus == OrderPhysicalStatus.AssignToDriving)
                    {
                        res = true;
                    }
                    break;
                case OrderStatus.AssignToDriving:
                    if (currentStatus == OrderStatus.AfterDelivered)
                    {
                        if (currentPhysicalStatus == OrderPhysicalStatus.WaitingForPickup || currentPhysicalStatus == OrderPhysicalStatus.FailedLogisticHold)
                        {
                            res = true;
                        }
                    }
                    break;
                case OrderStatus.Inbounding:
                    if (currentStatus == OrderStatus.AfterDelivered)
                    {
                        if (currentPhysicalStatus == OrderPhysicalStatus.WaitingForPickup || currentPhysicalStatus == OrderPhysicalStatus.FailedLogisticHold)
                        {
                            res = true;
                        }
                    }
                    break;
                case OrderStatus.Delivering:
                    break;
                case OrderStatus.Delivered:
                    break;
                case OrderStatus.Incomplete:
                    break;
                case OrderStatus.RefundingConfirm:
                    break;
                case OrderStatus.ReturnToSenderSuccess:
                    break;
                case OrderStatus.Cancelled:
                    break;
                case OrderStatus.Closed:
                    break;
            }
            return res;
        }
    }
}
