/*
 * Serves the operations side of orders. It lists and loads the order-ops rows assigned to one user
 * (PicId) and fills them with ward-based full addresses, a route name and the sales user's name.
 * It also records pickup and delivery. Pickup and Delivery follow one order of steps: check the
 * input, load the caller's own ops row, check the status pair with ValidateUpdateStatus, resolve
 * the caller's agency, then run a stored procedure through Dapper whose output parameters become
 * the result. Only after that succeeds do they notify the franchise ledger and save any attached
 * media. Reads go through EF Core repositories; the status writes go through the stored procedures
 * on the injected connection.
 */
using System.Data;
using Dapper;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.Results.Media;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

/// <summary>
/// Holds no mutable state of its own beyond the injected services, so each call works only from its
/// arguments and the database.
/// </summary>
public class OperationService : IOperationService
{
    private readonly IRepository<OrderOps> _orderOpsRepository;
    private readonly IRepository<OrderFin> _orderFinRepository;
    /// <summary>
    /// Read only to fetch an order's Code, which the media save needs after a successful pickup or
    /// delivery.
    /// </summary>
    private readonly IRepository<Order> _orderRepository;
    private readonly ILocationService _locationService;
    private readonly IUserService _userService;
    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly IOrderTrackService _orderTrackService;
    /// <summary>
    /// Used only for the two stored-procedure calls; the EF repositories handle every read.
    /// </summary>
    private readonly IDbConnection _dbConnection;
    /// <summary>
    /// Checks the collected amount before pickup and records wallet events after a successful
    /// pickup or delivery.
    /// </summary>
    private readonly IFranchiseLedgerService _franchiseLedger;

    public OperationService(
            ILocationService locationService,
            IUserService userService,
            IRepository<OrderOps> orderOpsRepository,
            IRepository<OrderFin> orderFinRepository,
            IOrderTrackService orderTrackService,
            IRepository<Order> orderRepository,
            IUnifiedMediaService unifiedMediaService,
            IDbConnection dbConnection,
            IFranchiseLedgerService franchiseLedger)
    {
        _orderOpsRepository = orderOpsRepository ;
        _orderFinRepository = orderFinRepository ;
        _orderRepository = orderRepository;
        _locationService = locationService;
        _userService = userService;
        _unifiedMediaService = unifiedMediaService;
        _orderTrackService = orderTrackService;
        _dbConnection = dbConnection;
        _franchiseLedger = franchiseLedger;
    }

    /// <summary>
    /// Pages the caller's open assignments: rows whose PicId matches userId, minus Finished and
    /// Approved ones, narrowed by the optional filters, sorted by DisplayOrder and then enriched
    /// one page at a time.
    /// </summary>
    public async Task<SmartTableResult<OpsOrderItem>> Search(
        SmartTableParam param, int userId)
    {
        var gridData = new SmartTableResult<OpsOrderItem>();

        var queryable = _orderOpsRepository.Query()
            .Where(o => o.PicId == userId && o.Status != OrderStatus.Finished && o.Status != OrderStatus.Approved);

        // With a null param no query runs at all, and the empty SmartTableResult created above is
        // returned.
        if (param is not null)
        {
            if (param.Search is not null && param.Search.PredicateObject is not null)
            {
                // The predicate object is read dynamically; the casts below expect the status
                // lists as Newtonsoft JArray tokens, so a list sent in any other shape throws at
                // the cast.
                dynamic stuff = param.Search.PredicateObject;


                if (stuff.Keyword != null)
                {
                    // The keyword is trimmed, and a blank result adds no filter; a non-blank one
                    // is matched as a substring of Order.Code, so "123" matches a code "DH1234".
                    string? keyword = ((string?)stuff.Keyword)?.Trim();
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        queryable = queryable.Where(x => x.Order.Code
                                                         .Contains(keyword));
                    }
                }

                if (stuff.OrderStatuses != null)
                {
                    var jArray = (Newtonsoft.Json.Linq.JArray?)stuff.OrderStatuses;
                    if (jArray is not null && jArray.Any())
                    {
                        // The JSON array is turned into a typed enum list so that Contains can run
                        // against Status in the query; an empty array adds no filter.
                        var ids = jArray.ToObject<List<OrderStatus>>();
                        queryable = queryable.Where(x => ids.Contains(x.Status));
                    }
                }

                if (stuff.OrderPhysicalStatuses != null)
                {
                    var jArray = (Newtonsoft.Json.Linq.JArray?)stuff.OrderPhysicalStatuses;
                    if (jArray is not null && jArray.Any())
                    {
                        var ids = jArray.ToObject<List<OrderPhysicalStatus>>();
                        queryable = queryable.Where(x => ids.Contains(x.PhysicalStatus));
                    }
                }
            }

            // Any sort the caller sent is replaced, so pages always come back ordered by
            // DisplayOrder.
            param.Sort = new Sort { Predicate = nameof(OrderOps.DisplayOrder) };
            // The order's fin record, addresses and packages are loaded with each row before it is
            // mapped with ToOpsOrderItem and paged by the smart-table helper.
            gridData = await queryable.Include(o => o.Order.OrderFin)
                .Include(o => o.Order.Addresses)
                .Include(o => o.Order.Packages)
                .ToSmartTableResultAsync(param, x => x.ToOpsOrderItem());
            if (gridData.Items.Any())
            {
                // Addresses from every item on the page are gathered so that a single location
                // lookup covers the whole page rather than one call per order.
                var addresses = gridData.Items.SelectMany(i => i.Addresses).ToList();

                // Addresses without a ward (WardId 0 or less) are left out, and repeated wards are
                // asked for once.
                var wardIds = addresses
                    .Where(a => a.WardId > 0)
                    .Select(a => a.WardId).Distinct()
                    .ToList();

                // Each returned entry is matched to an address below by comparing its Id with the
                // address's WardId.
                var fullAddresss = await _locationService.GetFullAddress(wardIds, 3);

                // Sales users are fetched in one batched call for the page. Ids of 0 and
                // duplicates are passed through as they are, and lookups below skip a SaleId of 0.
                var saleIds = gridData.Items.Select(i => i.SaleId).ToList();
                List<StaffItem> staffs = new List<StaffItem>();
                if (saleIds != null && saleIds.Any())
                {
                    var resultStaffs = await _userService.GetByListIdAsync(saleIds);
                    staffs = resultStaffs;
                }

                foreach (var order in gridData.Items)
                {
                    // An order with no sales user keeps SaleUserName as mapped.
                    if (order.SaleId > 0)
                    {
                        var staff = staffs.FirstOrDefault(s => s.Id == order.SaleId);
                        if (staff != null && staff.Id > 0)
                        {
                            order.SaleUserName = staff.UserName;
                        }
                    }

                    // Counts only addresses whose ward was found, so the first city in the route
                    // has no separator before it even if earlier addresses were skipped.
                    var i = 1;
                    foreach (var address in order.Addresses)
                    {
                        if (address.WardId > 0)
                        {
                            var ad = fullAddresss
                                    .FirstOrDefault(f => f.Id == address.WardId);
                            if (ad != null && ad.Id > 0)
                            {
                                // E.g. Address1 "12 Main St" and a location full address "Ward 1,
                                // District 3, City X" give "12 Main St, Ward 1, District 3, City
                                // X".
                                address.FullAddress =
                                        address.Address1 + ", " + ad.FullAddress;
                                if (i == 1)
                                {
                                    // City names are appended in address order, so cities A then B
                                    // give RouteName "A - B"; += extends whatever the mapping
                                    // already put there, and a null start simply becomes "A".
                                    order.RouteName += ad.CityName;
                                }
                                else
                                {
                                    order.RouteName += " - " + ad.CityName;
                                }

                                i += 1;
                            }
                        }
                    }
                }
            }
        }

        return gridData;
    }

    /// <summary>
    /// Loads one assignment by id for its assigned user and enriches it the same way as Search, but
    /// with no status filter, so finished or approved rows can still be read. It never returns
    /// null.
    /// </summary>
    public async Task<OpsOrderItem> GetById(int id, int userId)
    {
        var result = new OpsOrderItem();
        // Filtering on PicId as well as Id makes another user's row look the same as a missing
        // one.
        var queryable = _orderOpsRepository.Query()
            .Where(o => o.PicId == userId && o.Id == id );
        result = await queryable.Include(o => o.Order.OrderFin)
            .Include(o => o.Order.Addresses)
            .Include(o => o.Order.Packages)
            .Select(o => o.ToOpsOrderItem())
            .FirstOrDefaultAsync();
        if (result != null && result.Id > 0)
        {
            var addresses = result.Addresses;
            var wardIds = addresses
                .Where(a => a.WardId > 0)
                .Select(a => a.WardId).Distinct()
                .ToList();

            // The same location lookup as in Search, here for the wards of this single order.
            var fullAddresss = await _locationService.GetFullAddress(wardIds, 3);

            if (result.SaleId > 0)
            {
                // A single sales user is looked up, as there is only one order here.
                var staff = await _userService.GetByIdAsync(result.SaleId);
                if (staff != null && staff.Id > 0)
                {
                    result.SaleUserName = staff.UserName;

                }
            }

            // Builds the route exactly as Search does, counting only addresses whose ward was
            // found.
            var i = 1;
            foreach (var address in result.Addresses)
            {
                if (address.WardId > 0)
                {
                    var ad = fullAddresss
                            .FirstOrDefault(f => f.Id == address.WardId);
                    if (ad != null && ad.Id > 0)
                    {
                        address.FullAddress =
                                address.Address1 + ", " + ad.FullAddress;
                        if (i == 1)
                        {
                            result.RouteName += ad.CityName;
                        }
                        else
                        {
                            result.RouteName += " - " + ad.CityName;
                        }

                        i += 1;
                    }

                

                }
            }

           
        }
        else
        {
            // A missing row yields an empty item whose Id is 0, which is how callers can tell that
            // nothing was found.
            result = new OpsOrderItem();
        }

        return result;
    }
    
    /// <summary>
    /// Marks an assigned order as picked up. Every early return happens before anything is written;
    /// the stored procedure's output decides success, and the ledger updates and media saving
    /// follow only on success.
    /// </summary>
    public async Task<OrderTrackResult> Pickup(PickupModel model)
    {
        var result = new OrderTrackResult();
        // Id, updater and updater name are all required, as all three go to the stored procedure.
        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Invalid;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }
        
        try
        {
            // Only an ops row assigned to the updater is accepted, so someone else's order reads
            // as "not found".
            var order = await _orderOpsRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);
            if (order is null || order.Id <= 0)
            {
                result.Result = Result.Invalid;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }
            
             // Pickup is accepted while the order is New (assigned for pickup, as the driver app
             // takes it), Pending or Placing and physically Pending or Updating (WaitingToPickup).
             // Any other pair is rejected before anything is written.
             var validate = ValidateUpdateStatus(order.Status, order.PhysicalStatus, OrderStatus.Processing, OrderPhysicalStatus.PickedUp);
             if(!validate)
                {
                    result.Result = Result.Invalid;
                    result.Message = "Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là " + 
                                     EnumHelper.GetDescription(order.Status) 
                                     + " và "
                                     + EnumHelper.GetDescription(order.PhysicalStatus);
                    return result;
                }

            // The agency id is needed both for the collected-amount check and as a
            // stored-procedure parameter, so a user with no agency is rejected here.
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            if (agencyId <= 0)
            {
                result.Result = Result.Invalid;
                result.Message = "Không xác định được đại lý của người dùng";
                return result;
            }

            // The collected amount is checked before the status write, so a rejected amount stops
            // the pickup with the order unchanged; the approved Amount is kept for recording after
            // success.
            var collect = await _franchiseLedger.CheckCollectedAtPickupAsync(
                    model.Id, agencyId, model.CollectedAmount, false);
            if (collect.Error != null)
            {
                result.Result = Result.Invalid;
                result.Message = collect.Error;
                return result;
            }

            // Gọi Stored Procedure
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);
            // The procedure performs the status update and creates the track record, reporting its
            // outcome only through the three output parameters read next.
            await _dbConnection.ExecuteAsync(
                "SP_UpdateOrderPickup",
                parameters,
                commandType: CommandType.StoredProcedure
            );
            var resultCode = parameters.Get<int>("@Result");
            var message = parameters.Get<string>("@Message");
            var trackId = parameters.Get<Guid>("@OrderTrackId");

            // The procedure's integer code is cast directly to Result, so its codes must use the
            // same values as that enum.
            result.Result = (Result)resultCode;
            result.Message = message;
            result.Id = trackId;

            // TMDT thu COD: ghi nhận lên ví đại lý sau khi đã cập nhật trạng thái thành công
            if (result.Result == Result.Success)
            {
                // A collected amount is recorded only when the check returned one; a null Amount
                // skips this, but the pickup event below is still sent.
                if (collect.Amount is decimal orderCollectedAmt)
                {
                    await _franchiseLedger.RecordCollectedAtPickupAsync(model.Id, orderCollectedAmt);
                }
                // Happens after the amount is recorded, so the wallet event is logged once the
                // collection entry exists.
                await _franchiseLedger.OnOrderEventAsync(model.Id, WalletEventType.OrderPickup,
                    model.UpdatedBy, model.UpdatedByUserName, agencyId);
            }

            // Photos are attached only after a successful update, because they are linked to the
            // track id returned by the procedure.
            if (result.Result == Result.Success &&
                model.MediaList is not null && model.MediaList.Any())
            {
                var o = await _orderRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == model.Id);
                if (o is not null)
                {
                    // Lưu qua UnifiedMediaService (tự động handle tạo record Media chung)
                    var imageResults =
                            await _unifiedMediaService.SaveOrderTrackMediaAsync(model.MediaList, result.Id, model.Id,
                                o.Code, model.UpdatedBy,
                                model.UpdatedByUserName);

                    // Kiểm tra bất kỳ image nào save fail
                    var hasFail = imageResults.FirstOrDefault(r =>
                            r.Result != Result.Success);
                    // The first failed image turns the result into Error. The status update and
                    // ledger entries already made stay in place; only the returned result and
                    // message change.
                    if (hasFail is not null)
                    {
                        result.Result = Result.Error;
                        result.Message = "Lỗi lưu ảnh: " + hasFail.Message;
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the ledger or media calls after the procedure
            // succeeded, is returned as Error with the exception text instead of being rethrown.
            result.Result = Result.Error;
            result.Message = "Lỗi hệ thống: " + ex.Message;
        }

        return result;
    }
    
    /// <summary>
    /// Marks an assigned order as delivered, following the same steps as Pickup but with no
    /// collected-amount check, the delivery stored procedure and the OrderDeliver wallet event.
    /// </summary>
    public async Task<OrderTrackResult> Delivery(DeliveryModel model)
    {
        var result = new OrderTrackResult();
        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Invalid;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }
        
        try
        {
            // As in Pickup, the row must be assigned to the updater.
            var order = await _orderOpsRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);
            if (order is null || order.Id <= 0)
            {
                result.Result = Result.Invalid;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }
            
            // Delivery is accepted while the order is Shipping (picked up, as the driver app takes
            // it), Processing or Booking and physically Released (handed out for delivery) or Booking.
            var validate = ValidateUpdateStatus(order.Status, order.PhysicalStatus, OrderStatus.Finished, OrderPhysicalStatus.Finished);
            if(!validate)
            {
                result.Result = Result.Invalid;
                result.Message = "Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là " + 
                                 EnumHelper.GetDescription(order.Status) 
                                 + " và "
                                 + EnumHelper.GetDescription(order.PhysicalStatus);
                return result;
            }

            // The agency resolved here goes to both the procedure and the ledger event.
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            if (agencyId <= 0)
            {
                result.Result = Result.Invalid;
                result.Message = "Không xác định được đại lý của người dùng";
                return result;
            }

            // Gọi Stored Procedure
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);
            // Like the pickup procedure, it reports its outcome only through the output
            // parameters.
            await _dbConnection.ExecuteAsync(
                "SP_UpdateOrderDelivery",
                parameters,
                commandType: CommandType.StoredProcedure
            );
            var resultCode = parameters.Get<int>("@Result");
            var message = parameters.Get<string>("@Message");
            var trackId = parameters.Get<Guid>("@OrderTrackId");

            result.Result = (Result)resultCode;
            result.Message = message;
            result.Id = trackId;

            // TMDT nhận hàng: ghi nhận lên ví đại lý
            if (result.Result == Result.Success)
            {
                // Sent only after the procedure reports success, so a rejected delivery leaves the
                // wallet untouched.
                await _franchiseLedger.OnOrderEventAsync(model.Id, WalletEventType.OrderDeliver,
                    model.UpdatedBy, model.UpdatedByUserName, agencyId);
            }


            if (result.Result == Result.Success &&
                model.MediaList is not null && model.MediaList.Any())
            {
                var o = await _orderRepository.Query()
                    .FirstOrDefaultAsync(c => c.Id == model.Id);
                if (o is not null)
                {
                    // Lưu qua UnifiedMediaService (tự động handle tạo record Media chung)
                    var imageResults =
                            await _unifiedMediaService.SaveOrderTrackMediaAsync(model.MediaList, result.Id, model.Id,
                                o.Code, model.UpdatedBy,
                                model.UpdatedByUserName);

                    // Kiểm tra bất kỳ image nào save fail
                    var hasFail = imageResults.FirstOrDefault(r =>
                            r.Result != Result.Success);
                    // Gives the same post-commit image-failure outcome as in Pickup.
                    if (hasFail is not null)
                    {
                        result.Result = Result.Error;
                        result.Message = "Lỗi lưu ảnh: " + hasFail.Message;
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions become Error with the exception text, as in Pickup.
            result.Result = Result.Error;
            result.Message = "Lỗi hệ thống: " + ex.Message;
        }

        return result;
    }


    /// <summary>
    /// Switches on the target status and accepts only fixed pairs of current status and current
    /// physical status; every other combination, including targets whose case is empty and values
    /// not listed, returns false. E.g. target Processing from Placing/Updating gives true, from
    /// Placing/Released gives false.
    /// </summary>
    private bool ValidateUpdateStatus(OrderStatus currentStatus, OrderPhysicalStatus currentPhysicalStatus, OrderStatus newStatus, OrderPhysicalStatus newPhysicalStatus)
    {
        bool result = false;
        switch (newStatus)
        {
            // Moving back to Pending is allowed only from an Approved order that is also
            // physically Approved.
            case OrderStatus.Pending:
                if (currentStatus == OrderStatus.Approved && currentPhysicalStatus == OrderPhysicalStatus.Approved)
                {
                    result = true;
                }
                break;
            // Approval requires a Pending order that is physically Pending or Updating.
            case OrderStatus.Approved:
                if (currentStatus == OrderStatus.Pending)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.Pending || currentPhysicalStatus == OrderPhysicalStatus.Updating)
                    {
                        result = true;
                    }
                }
                break;
            case OrderStatus.Processing:
                if (currentStatus == OrderStatus.New || currentStatus == OrderStatus.Pending || currentStatus == OrderStatus.Placing)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.Pending || currentPhysicalStatus == OrderPhysicalStatus.Updating)
                    {
                        result = true;
                    }
                }
                break;
            // Placing can be repeated: an order already in Placing may be set to Placing again.
            case OrderStatus.Placing:
                if (currentStatus == OrderStatus.Pending || currentStatus == OrderStatus.Placing)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.Pending || currentPhysicalStatus == OrderPhysicalStatus.Updating)
                    {
                        result = true;
                    }
                }
                break;
            // Booking accepts an order already in Booking, so a repeat booking passes as well.
            case OrderStatus.Booking:
                if (currentStatus == OrderStatus.Processing || currentStatus == OrderStatus.Booking)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.Released || currentPhysicalStatus == OrderPhysicalStatus.Booking)
                    {
                        result = true;
                    }
                }
                break;
            // E.g. Delivery on a Booking order with physical status Booking passes; the same order
            // with physical status Pending fails.
            case OrderStatus.Finished:
                if (currentStatus == OrderStatus.Shipping || currentStatus == OrderStatus.Processing || currentStatus == OrderStatus.Booking)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.Released || currentPhysicalStatus == OrderPhysicalStatus.Booking)
                    {
                        result = true;
                    }
                }
                break;
            // These targets have no allowed source pair, so a request for any of them is always
            // rejected.
            case OrderStatus.Confirmed:
                break;
            case OrderStatus.Shipping:
                break;
            case OrderStatus.Shipped:
                break;
            case OrderStatus.Cancelled:
                break;
        }


        return result;
    }
    


}
