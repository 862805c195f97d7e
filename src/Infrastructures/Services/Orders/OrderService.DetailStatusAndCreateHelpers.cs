/*
 * Builds order detail views, changes order status and supplies helpers used when creating orders:
 * order codes, a package's resolved weight, package-to-goods pairing and fee quotes.
 * OrderDetailByCode loads an order by code with its customer, ops, finance, tracks, packages and
 * addresses, then adds full addresses, route name, coordinates, media and goods attributes.
 * PickupAsync, Cancel and RemoveCancel all go through UpdateStatus. UpdateStatus checks the move
 * with ValidateUpdateStatus, saves the order and then writes a track record. Cancel and
 * RemoveCancel set the target statuses on the caller's model and check edit permission before
 * delegating.
 */
using System.Data;
using AutoMapper;
using Dapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Fees;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Updates;
using Soldevel.BackEnd.Infrastructures.DTO.Results;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Users;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

public partial class OrderService : IOrderService
{
    /// <inheritdoc/>
    public async Task<OrderDetailModel> OrderDetailByCode(string code, CurrentUser currentUser)
    {
        // A null or empty code gets the same blank model as an unknown code, with empty strings
        // and empty collections, so callers can render it without null checks.
        if (string.IsNullOrEmpty(code))
        {
            return new OrderDetailModel
            {
                General = new OrderDetailGeneralModel
                {
                    Code = "",
                    StatusContent = "",
                    RouteName = "",
                    CustomerName = "",
                    CustomerUserName = "",
                    PicUserName = ""
                },
                Finance = new OrderDetailFinModel(),
                MediaItems = new List<MediaItem>()
            };
        }

        // Split query loads each included collection in its own SQL statement instead of one wide
        // join; the code filter is applied both in Where and in FirstOrDefaultAsync.
        var order = await _orderRepository.Query()
            .Include(o => o.Customer)
            .ThenInclude(c => c.User)
            .Include(o => o.OrderOps)
            .Include(o => o.OrderFin)
            .Include(o => o.Tracks)
            .ThenInclude(t => t.Agency)
            .Include(o => o.Packages)
            .Include(o => o.Addresses)
            .AsSplitQuery()
            .Where(c => c.Code == code)
            .FirstOrDefaultAsync(o => o.Code == code);
   
        if (order == null)
        {
            return new OrderDetailModel
            {
                General = new OrderDetailGeneralModel
                {
                    Code = "",
                    StatusContent = "",
                    RouteName = "",
                    CustomerName = "",
                    CustomerUserName = "",
                    PicUserName = ""
                },
                Finance = new OrderDetailFinModel(),
                MediaItems = new List<MediaItem>()
            };
        }

        var result = order.ToDetailModel();
        // Editable is computed for the requesting user, so the same order can come back editable
        // for one caller and read-only for another.
        result.Editable = await _orderPermissionService.CanEditOrderAsync(order, currentUser.UserId);
        // Tự động sắp xếp thứ tự Track của các đơn
        if (result.Tracks != null && result.Tracks.Any())
        {
            result.Tracks = result.Tracks.OrderByDescending(t => t.CreatedTime).ToList();
        }
        
        // Full địa chỉ
        if (result.Addresses != null)
        {
            // Ward ids are de-duplicated and ids of zero or below are dropped, so one location
            // lookup serves every address.
            var wardIds = result.Addresses
                .Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            // The returned list is searched by Id per address below; a ward with no match leaves
            // that address without FullAddress and out of the route name.
            var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);
            // Coordinates are looked up once for all addresses and applied per address at the end
            // of the loop.
            var coordLookup = await BuildAddressCoordLookupAsync(result.Addresses);
            // index counts only addresses whose ward resolved, so an unresolved address does not
            // shift the separator logic.
            var index = 1;
            foreach (var address in result.Addresses)
            {
                if (address.WardId > 0)
                {
                    var fullAddress = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                    if (fullAddress != null && fullAddress.Id > 0)
                    {
                        address.FullAddress = address.Address1 + ", " +
                             fullAddress.FullAddress;
                        // The first resolved address adds its city alone and each later one adds "
                        // - " plus its city; with cities A then B, RouteName gains "A - B". The
                        // text is appended to whatever ToDetailModel put there.
                        if (index == 1)// Gửi
                        {
                            result.General.RouteName += fullAddress.CityName;
                        }
                        else
                        {
                            result.General.RouteName += " - " + fullAddress.CityName;
                        }

                        index++;
                    }
                }
                
                // Runs for every address, including those with no ward or no resolved location.
                OrderCoordHelper.FillAddressCoord(address, coordLookup);
            }
        }
        // Media and goods attributes are fetched by the order's Id after the addresses are filled.
        result.MediaItems = await GetMediaByOrderIdOptimizedAsync(order.Id);
        result.GoodsCategoryId = order.GoodsCategoryId;
        result.GoodsAttributes = await _orderGoodsAttributeService.GetByOrderIdAsync(order.Id);

        return result;
    }

    #region Xử lý pickup đơn hàng. Tức tài xế bắt đầu chuyển từ điểm kế đến điểm mình đang pickup (A nếu B->A, B nếu A->B)
    
    public async Task<OrderTrackResult> PickupAsync(UpdateStatusModel model)
    {
        // Passes the model through unchanged, so the caller must set the target statuses and track
        // fields; no permission check is made here.
        return await UpdateStatus(model);
    }
    #endregion

    #region Cancel
    /// <summary>
    /// Hàm dùng để hủy đơn hàng
    /// </summary>
    public async Task<BaseResult> Cancel(UpdateStatusModel model)
    {
        // These assignments change the caller's model and take effect even when the lookup or
        // permission check below fails.
        model.NewStatus = OrderStatus.Cancel;
        model.NewPhysicalStatus = OrderPhysicalStatus.Cancel;    
        model.ActionSource = ActionSource.Admin;
        model.TrackActionType = TrackActionType.Cancel;
        model.OrderTrackType = OrderTrackType.Driver;
        // This load is only for the existence and permission checks; UpdateStatus loads the order
        // again with its ops.
        var order = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
        if (order == null || order.Id <= 0)
        {
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Không tìm thấy đơn hàng yêu cầu",
            };
        }

        // Permission is checked against the user in model.UpdatedBy, not a separate current-user
        // object.
        var canEdit = await _orderPermissionService.CanEditOrderAsync(order, model.UpdatedBy);
        if (!canEdit)
        {
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Bạn không có quyền hủy đơn hàng không do mình tạo / quản lý",
            };
        }
        
        var result = await UpdateStatus(model);
        // A cancelled order gives back the promotion usage it held.
        if (result.Result == Result.Success)
        {
            // Runs only when UpdateStatus returned Success, so a rejected or conflicting cancel
            // keeps its promotion usage.
            await _promotionValidationService.ReverseUsage(order.Id);
        }
        
        return result;
    }

    /// <summary>
    /// Hàm dùng để gỡ bỏ trạng thái hủy đơn hàng
    /// </summary>
    public async Task<BaseResult> RemoveCancel(UpdateStatusModel model)
    {
        // Going back to New is accepted by ValidateUpdateStatus only when both current statuses
        // are Cancel.
        model.NewStatus = OrderStatus.New;
        model.NewPhysicalStatus = OrderPhysicalStatus.New;    
        model.ActionSource = ActionSource.Admin;
        model.TrackActionType = TrackActionType.RemoveCancel;
        model.OrderTrackType = OrderTrackType.Driver;
        var order = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
        if (order == null || order.Id <= 0)
        {
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Không tìm thấy đơn hàng yêu cầu",
            };
        }
        
        var canEdit = await _orderPermissionService.CanEditOrderAsync(order, model.UpdatedBy);
        if (!canEdit)
        {
            return new BaseResult
            {
                Result = Result.Failed,
                Message = "Bạn không có quyền gỡ bỏ trạng thái hủy đơn hàng không do mình tạo / quản lý"
                ,
            };
        }
        // Unlike Cancel, no promotion usage is restored here.
        return await UpdateStatus(model);
    }

    #endregion

    #region Other functions
    /// <summary>
    /// Hàm dùng để cập nhật trạng thái đơn hàng
    /// </summary>
    private async Task<OrderTrackResult> UpdateStatus(UpdateStatusModel model)
    {
        // The default result is returned as-is only if every branch below assigns it; each failure
        // path sets Result and Message.
        var result = new OrderTrackResult();
        if (model.Id <= 0)
        {
            result.Result = Result.Failed;
            result.Message = "Yêu cầu không hợp lệ";
            return result;
        }

        var order = await _orderRepository.Query()
            .Include(o => o.OrderOps)
            .FirstOrDefaultAsync(c => c.Id == model.Id);
        if (order == null || order.Id <= 0 )
        {
            result.Result = Result.Failed;
            result.Message = "Không tìm thấy đơn hàng yêu cầu";
            return result;
        }
        
        // A missing ops row, an ops Id of zero or below, or a soft-deleted ops row all fail here,
        // since both statuses live on OrderOps.
        if (order.OrderOps == null || order.OrderOps.Id <= 0 || order.OrderOps.IsDeleted)
        {
            result.Result = Result.Failed;
            result.Message = "Không tìm thấy thông tin triển khai của đơn hàng yêu cầu";
            return result;
        }

        // Asking for the pair of statuses the order already has is rejected before validation,
        // with a message naming them.
        if (model.NewStatus == order.OrderOps.Status && model.NewPhysicalStatus == order.OrderOps.PhysicalStatus)
        {
            result.Result = Result.Failed;
            result.Message = "Trạng thái đơn hàng đang là: " + model.NewStatus.GetDescription() + " và " + model.NewPhysicalStatus.GetDescription();
            return result;
        }
        
        // When validation fails the method returns a failure naming the current statuses.
        var validateStatusCurrent = ValidateUpdateStatus(order.OrderOps.Status, order.OrderOps.PhysicalStatus, model.NewStatus, model.NewPhysicalStatus);
        if (validateStatusCurrent)
        {
            // Both statuses are set on the loaded ops entity before it is stamped and saved
            // together with the order.
            order.OrderOps.Status = model.NewStatus;
            order.OrderOps.PhysicalStatus = model.NewPhysicalStatus;
            order.OrderOps = order.OrderOps.UpdateUpdation(model.UpdatedBy, model.UpdatedByUserName);
            order = order.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            try
            {
                // A count of zero or below means nothing was written; this returns Conflict before
                // any track is created.
                var updateResult = await _orderRepository.UpdateAsync(order);
                if (updateResult <= 0)
                {
                    result.Result = Result.Conflict;
                    result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
                    return result;
                }
                
                var orderTrackModel = new OrderTrackModel()
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    Name = model.Name,
                    OrderTrackType = model.OrderTrackType,
                    TrackActionType = model.TrackActionType,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    ActionSource = model.ActionSource,
                    PhoneContact = "",
                };
                // The track service's result replaces the whole result object, so on success
                // callers receive whatever it returns, including its Result value.
                result = await _orderTrackService.CreateAsync(orderTrackModel);
            }
            catch (Exception ex)
            {
                // Any exception, from the update or from track creation, is reported as a conflict
                // with a generic message.
                result.Result = Result.Conflict;
                result.Message = "Hệ thống không thể thực hiện yêu cầu lúc này, vui lòng thử lại sau!";
            }
            
        }
        else
        {
            result.Result = Result.Failed;
            result.Message = "Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là " + order.OrderOps.Status.GetDescription() + " và " + order.OrderOps.PhysicalStatus.GetDescription();
        }
        
        return result;
    }

    private bool ValidateUpdateStatus(
        OrderStatus currentStatus, OrderPhysicalStatus currentPhysicalStatus,
        OrderStatus newStatus, OrderPhysicalStatus newPhysicalStatus)
    {
        // Starts false, so any target status without a rule that sets it true is rejected.
        bool validate = false;
        
        switch (newStatus)
        {
            case OrderStatus.New: // Đơn hàng mới
                // Only Cancel/Cancel may go back to New; any other current pair is refused.
                if (currentStatus == OrderStatus.Cancel 
                    && currentPhysicalStatus == OrderPhysicalStatus.Cancel)
                {
                    validate = true;
                }
                break;
            case OrderStatus.Cancel: // Huỷ
                // Cancelling needs order status New with physical status New or ReleaseJob; once
                // the order has moved on it cannot be cancelled here.
                if (currentStatus == OrderStatus.New)
                {
                    if (currentPhysicalStatus == OrderPhysicalStatus.New || currentPhysicalStatus == OrderPhysicalStatus.ReleaseJob)
                    {
                        validate = true;
                    }
                }
                break;
            case OrderStatus.Jobscheduling: // giao việc
                    // Job scheduling has the same precondition as cancelling: status New with
                    // physical status New or ReleaseJob.
                    if (currentStatus == OrderStatus.New)
                    {
                        if (currentPhysicalStatus == OrderPhysicalStatus.New || currentPhysicalStatus == OrderPhysicalStatus.ReleaseJob)
                        {
                            validate = true;
                        }
                    }
                break;
            case OrderStatus.Payment: // Thanh Toán
                // Payment and every target status below have no rule, so they always fail
                // validation.
                break;
            case OrderStatus.BankTransfer: // Chuyển khoản
                break;
            case OrderStatus.CancelPay: // Hủy thanh toán
                break;
            case OrderStatus.BankTransferCancel: // Hủy chuyển khoản
                break;
            case OrderStatus.CompleteBanking: // Hoàn thành ngân hàng
                break;
            case OrderStatus.Demolition: // Giải bằng
                break;
        }

        return validate;
    }

    #endregion
    
    #region Tạo mã

    /// <summary>
    /// Builds a code by joining, as text, the year part, day, a two-digit random value, month and a
    /// sequence from the database. Example: on 05 March 2025 with random 42 and sequence 17 it
    /// gives 4, 05, 42, 03, 17, so "405420317".
    /// </summary>
    private async Task<string?> GenerateCodeAsync(int radVal = 0)
    {
        var currentTime = DateTime.Now;

        var currentDate = DateTime.Now.ToString("ddMM");
        // The two-digit year is parsed as an integer before subtracting 21, so 2025 gives 4.
        int currentYear = int.Parse(currentTime.ToString("yy")) - 21;
        string currentDateFirstPart = currentDate.Substring(0, 2); // Extract the first two characters
        string currentDateSecondPart = currentDate.Substring(2, 2); // Extract the last two characters
        int randomValue = 0;
        if (radVal == 0)
        {
            // Random.Next excludes its upper bound, so the value lies in 38 to 98 and is always
            // two digits.
            randomValue = random.Next(38, 99);
        }
        else
        {
            // A caller-supplied nonzero value is used unchanged and may have any number of digits.
            randomValue = radVal;
        }

        int todaySequence = 1338;
        try
        {
            // Dapper returns the stored procedure's first value, or 0 when it yields no row; any
            // exception falls back to 1338.
            todaySequence = await _dbConnection.QueryFirstOrDefaultAsync<int>( "Order_CountCreate", commandType: CommandType.StoredProcedure);
        }
        catch (Exception e)
        {
            todaySequence = 1338;
        }
        var orderCode = currentYear + currentDateFirstPart + randomValue +  currentDateSecondPart + "" + todaySequence;
        return orderCode;
    }
    #endregion

    private async Task<decimal> LayTrongLuongQuyUoc(OrderPackageModel? package)
    {
        // The pattern is true for a null package, a null category id or an id of zero or below,
        // all of which give weight 0.
        if (package?.GoodsCategoryId is not > 0)
            return 0;

        var pricingResult = await _goodsCategoryPricingService.ResolveAsync(package.GoodsCategoryId, package.GoodsAttributes);
        // The resolved weight is used only for fixed-price or route-price-list categories; other
        // pricing modes give 0.
        if (!pricingResult.IsFixedPrice && !pricingResult.IsRoutePriceList)
        {
            return 0;
        }

        return pricingResult.ResolvedWeight;
    }

    private static List<OrderPackageGoodsModel>? BuildPackageGoods(OrderModel model, Order order)
    {
        var requestPackages = model.Packages;
        // Saved packages are copied to a list so they can be indexed by position.
        var savedPackages = order.Packages?.ToList();
        if (requestPackages == null || savedPackages == null)
            return null;
        // Differing counts mean packages cannot be paired by position, so no goods list is built.
        if (savedPackages.Count != requestPackages.Count)
            return null;

        // Multi-package mapping is by index because OrderModel.Packages does not carry package ids.
        return requestPackages
            .Select((package, index) => new OrderPackageGoodsModel
            {
                OrderPackageId = savedPackages[index].Id,
                GoodsCategoryId = package.GoodsCategoryId,
                GoodsAttributes = package.GoodsAttributes,
            })
            .Where(item => item.OrderPackageId > 0)
            .ToList();
    }

    private async Task<OrderFinModel> GetOrderFin(
    OrderModel orderModel,
    decimal totalWeight,
    string? apiKey,
    List<GoodsLineModel>? goodsLines = null)
    {
        // Writes into the model's own OrderFin and returns that same object; OrderFin,
        // SourceAddress and DestAddress must be non-null or a null reference exception follows.
        var finModel = orderModel.OrderFin!;
        // The cast truncates toward zero, so a total weight of 2.7 gives a charge weight of 2
        // while the quote request still uses 2.7.
        finModel.ChargeWeight = (int)totalWeight;

        // Caller-entered sub-fees, insurance, discount and source fee are sent to the quote; area
        // surcharge resolution is switched off for this request.
        var request = new OrderFeeCalculationRequest
        {
            CustomerId = orderModel.CustomerId,
            SourceWardId = orderModel.SourceAddress!.WardId,
            DestWardId = orderModel.DestAddress!.WardId,
            Weight = totalWeight,
            CollectAmount = finModel.CollectAmount,
            PayFeeType = finModel.PayFeeType,
            PickupSubFee = finModel.PickupSubFee,
            DeliverySubFee = finModel.DeliverySubFee,
            InsuranceFee = finModel.InsuranceFee,
            Discount = finModel.Discount,
            SourceFee = finModel.SourceFee,
            ApiKey = apiKey,
            GoodsCategoryId = orderModel.GoodsCategoryId,
            GoodsAttributes = orderModel.GoodsAttributes,
            GoodsLines = goodsLines,
            ResolveAreaSurcharge = false
        };

        var quote = await _feeQuoteEngine.QuoteAsync(request);
        // The raw quote is mapped to a calculation result using the order finance calculation
        // service.
        var result = FeeQuoteMapper.ToCalculationResult(quote, request, _orderFinCalculationService);

        // Only Fee and GoodsAttributeFee are cleared on failure; the other fee fields keep their
        // incoming values.
        if (result.Result != Result.Ok)
        {
            finModel.Fee = 0;
            finModel.GoodsAttributeFee = 0;
            return finModel;
        }

        // On success all fee fields are overwritten from the result, including SourceFee, which
        // also went into the request.
        finModel.Fee = result.BaseFee;
        finModel.GoodsAttributeFee = result.GoodsAttributeFee;
        finModel.CodFee = result.CodFee;
        finModel.VatFee = result.VatFee;
        finModel.TotalFee = result.TotalFeeAfterVat;
        finModel.SourceFee = result.SourceFee;
        finModel.DestFee = result.DestFee;
        finModel.TransferFee = result.TransferFee;
        finModel.DeductCodFee = result.DeductCodFee;

        return finModel;
    }
}
