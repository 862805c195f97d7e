/*
 * Handles the money side of an order: reading and editing its finance record, recalculating
 * freight from packages and addresses, and recording cash collection at the sending and receiving
 * ends. An OrderFin row is always looked up by the same id as its Order, so every method uses one
 * id for both repositories. Update and UpdateOrderFinAsync both refuse to change anything once any
 * cashier id on the finance record is set. They then pick a freight fee, recompute the COD fee,
 * and split the total between sender and receiver through IOrderFinCalculationService. Each
 * successful change also writes an order track entry through IOrderTrackService, which serves as
 * the audit trail.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Models;
using Lada.Framework.DTO.Results;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Each public operation returns a BaseResult or a model rather than throwing for a missing
    /// record. Update and UpdateOrderFinAsync catch exceptions inside their main try block and
    /// report them as Result.ERROR.
    /// </summary>
    public class OrderFinService : IOrderFinService
    {
        /// <summary>
        /// Order rows are loaded with Addresses, Packages or OrderOps depending on what each method
        /// needs.
        /// </summary>
        private readonly IRepository<Order> _orderRepository;
        /// <summary>
        /// OrderFin rows share their id with the owning Order, so queries filter with Id equal to
        /// the order id.
        /// </summary>
        private readonly IRepository<OrderFin> _orderFinRepository;
        /// <summary>
        /// Read directly by Update to see whether the order's packages carry a goods category, and
        /// written by UpdateOrderFinAsync to store each package's recalculated SubTotalWeight.
        /// </summary>
        private readonly IRepository<OrderPackage> _orderPackageRepository;
        private readonly IFeeService _feeService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IUserService _userService;
        private readonly IOrderGoodsAttributeService _orderGoodsAttributeService;
        private readonly IGoodsCategoryPricingService _goodsCategoryPricingService;
        /// <summary>
        /// Supplies chargeable weight, fee resolution against the fixed-price flag, the COD fee,
        /// and the sender/receiver allocation. Every recalculation in this class goes through it,
        /// so the formulas live in one place.
        /// </summary>
        private readonly IOrderFinCalculationService _orderFinCalculationService;
        private readonly IOrderPermissionService _orderPermissionService;
        /// <summary>
        /// Optional. When it is not registered, Collect treats every order as outside franchise
        /// mode and never fixes the source fee amount at the first collection.
        /// </summary>
        private readonly IFranchiseLedgerService? _franchiseLedger;
        /// <summary>
        /// Read once from settings and passed on every IFeeService.GetFeeByWard call.
        /// </summary>
        private readonly string _mapApiKey;

        /// <summary>
        /// franchiseLedger defaults to null, so the service still builds when no ledger
        /// implementation is registered.
        /// </summary>
        public OrderFinService(
            IOptions<AppSetting> options,
            IRepository<Order> orderRepository,
            IFeeService feeService,
            IRepository<OrderFin> orderFinRepository,
            IRepository<OrderPackage> orderPackageRepository,
            IOrderTrackService orderTrackService,
            IUserService userService,
            IOrderGoodsAttributeService orderGoodsAttributeService,
            IGoodsCategoryPricingService goodsCategoryPricingService,
            IOrderFinCalculationService orderFinCalculationService,
            IOrderPermissionService orderPermissionService,
            IFranchiseLedgerService? franchiseLedger = null)
        {
            _franchiseLedger = franchiseLedger;
            _orderRepository = orderRepository;
            _orderFinRepository = orderFinRepository;
            _orderPackageRepository = orderPackageRepository;
            _feeService = feeService;
            _orderTrackService = orderTrackService;
            _userService = userService;
            _orderGoodsAttributeService = orderGoodsAttributeService;
            _goodsCategoryPricingService = goodsCategoryPricingService;
            _orderFinCalculationService = orderFinCalculationService;
            _orderPermissionService = orderPermissionService;
            // Reading options.Value here means a missing GoogleMapsApi section surfaces when the
            // service is constructed, not at the first fee lookup.
            _mapApiKey = options.Value.GoogleMapsApi.ApiKey;
        }

        /// <summary>
        /// Never returns null. An empty UpdateOrderFinModel stands for both a non-positive id and
        /// an id with no finance row, so callers cannot tell these cases apart by the result alone.
        /// </summary>
        public async Task<UpdateOrderFinModel> GetById(int id)
        {
            var result = new UpdateOrderFinModel();
            // Skips the database for ids that can never exist.
            if (id <= 0)
            {
                return result;
            }

            var item = await _orderFinRepository.Query()
                                   .FirstOrDefaultAsync(c => c.Id == id);

            if (item == null || item.Id <= 0)
            {
                return result;
            }

            result = item.ToUpdateModel();
            return result;
        }

        /// <summary>
        /// Applies a manual edit of collect amount, sub-fees, discount and pay type. It may reprice
        /// freight from goods attributes, recomputes the COD fee and the sender/receiver split,
        /// saves, and logs the full before and after JSON. Permission, cashier and pay-type checks
        /// all run before anything is changed.
        /// </summary>
        public async Task<BaseResult> Update(UpdateOrderFinModel model)
        {
            var result = new BaseResult();

            // Order is included because the permission check, the category fallback and the
            // track's OrderCode all read it.
            var orderFin = await _orderFinRepository.Query().Include(oa => oa.Order).FirstOrDefaultAsync(c => c.Id == model.Id);

            // The snapshot is taken before any field is assigned, so DataBefore shows the stored
            // state. Order is included in the graph, and ReferenceLoopHandling.Ignore skips
            // reference cycles instead of throwing during serialization.
            var oldvalue = JsonConvert.SerializeObject(orderFin, Formatting.None,
   new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });


            if (orderFin == null || orderFin.Id <= 0)
            {
                result.Result = Result.FAIL;
                result.Message = "Không tìm thấy thông tin yêu cầu!";
                return result;
            }

            // Ownership is checked against the included Order using the editor's id from the
            // model.
            var canEdit = await _orderPermissionService.CanEditOrderAsync(orderFin.Order, model.UpdatedBy);
            if (!canEdit)
            {
                result.Result = Result.FAIL;
                result.Message = "Bạn không có quyền cập nhật tài chính đơn hàng không do mình tạo / quản lý";
                return result;
            }

            // Kiểm tra xem có người thu chưa
            if (orderFin.SourceFeeCashierId > 0 || orderFin.DestFeeCashierId > 0 || orderFin.CodCashierId > 0 || orderFin.TransferFeeCashierId > 0)
            {
                result.Result = Result.FAIL;
                result.Message = "Không thể sửa đổi thông tin tài chính vì đã có người thu tiền!";
                return result;
            }

            // OrderPaymentRules decides whether switching from the stored pay type to the
            // requested one is allowed. A non-null string is the user-facing reason, returned
            // unchanged.
            var payFeeTypeError = OrderPaymentRules.ValidateRetiredPayFeeType(model.PayFeeType, orderFin.PayFeeType);
            if (payFeeTypeError != null)
            {
                result.Result = Result.FAIL;
                result.Message = payFeeTypeError;
                return result;
            }

            // Exceptions from here on become Result.ERROR with the exception message. Any entity
            // changes made before the throw are not rolled back by this method.
            try
            {
                // These five values are copied as given. Fee, CodFee and the allocation below are
                // then derived from them.
                orderFin.CollectAmount = model.CollectAmount;
                orderFin.PickupSubFee = model.PickupSubFee;
                orderFin.DeliverySubFee = model.DeliverySubFee;
                orderFin.Discount = model.Discount;
                orderFin.PayFeeType = model.PayFeeType;

                // Đơn có hàng dùng danh mục mặt hàng — không tính lại theo thuộc tính đơn nữa.
                var orderHasPackageGoods = await _orderPackageRepository.Query()
                    .AnyAsync(p => p.OrderId == orderFin.Id && p.GoodsCategoryId > 0);

                // Cập nhật thuộc tính hàng hóa và danh mục nếu có
                if (model.GoodsAttributes != null && !orderHasPackageGoods)
                {
                    // If the request has no category, the order's current category is used. That
                    // value may also be null.
                    var categoryId = model.GoodsCategoryId ?? orderFin.Order.GoodsCategoryId;
                    // removeExisting: true replaces the order's stored attribute snapshot with the
                    // submitted set. The returned pricing supplies the attribute surcharge and the
                    // fixed-price flag used below.
                    var pricing = await _orderGoodsAttributeService.SaveForOrderAsync(
                        orderFin.Id,
                        categoryId,
                        model.GoodsAttributes,
                        model.UpdatedBy,
                        model.UpdatedByUserName,
                        removeExisting: true);

                    // Set only inside this branch. When attributes are not sent, or packages carry
                    // their own categories, the old GoodsAttributeFee stays as it was.
                    orderFin.GoodsAttributeFee = pricing.AttributeFee;

                    // The category change is applied to the tracked Order, so it is saved together
                    // with the finance row.
                    if (model.GoodsCategoryId.HasValue && orderFin.Order != null)
                    {
                        orderFin.Order.GoodsCategoryId = model.GoodsCategoryId;
                    }

                    // This call runs after SaveForOrderAsync and takes the chosen category
                    // explicitly. It therefore does not depend on the in-memory category change
                    // above.
                    var baseRouteFee = await ResolveRouteFeeForOrderAsync(orderFin.Id, categoryId);
                    // There are three outcomes. If a route fee was found, the fee is resolved from
                    // it. If there is no route fee but the price is fixed, the existing Fee is
                    // resolved instead. If there is no route fee and the price is not fixed, Fee
                    // is left unchanged.
                    if (baseRouteFee.HasValue)
                    {
                        orderFin.Fee = _orderFinCalculationService.ResolveFee(
                            pricing.IsFixedPrice,
                            baseRouteFee.Value);
                    }
                    else if (pricing.IsFixedPrice)
                    {
                        // Passes the stored Fee through the fixed-price rule, because there is no
                        // fresh route fee to start from.
                        orderFin.Fee = _orderFinCalculationService.ResolveFee(true, orderFin.Fee);
                    }
                }

                // Recomputed on every edit because CollectAmount may just have changed.
                orderFin.CodFee = _orderFinCalculationService.CalculateCodFee(orderFin.CollectAmount);

                // Cập nhật - Sửa tài chính
                var allocated = _orderFinCalculationService.AllocateByPayFeeType(orderFin.PayFeeType, orderFin.TotalFee, model.SourceFee);
                // A null allocation leaves SourceFee, DestFee, TransferFee and DeductCodFee as
                // they were stored. The requested model.SourceFee is then not applied at all.
                if (allocated != null)
                {
                    orderFin.SourceFee = allocated.SourceFee;
                    orderFin.DestFee = allocated.DestFee;
                    orderFin.TransferFee = allocated.TransferFee;
                    orderFin.DeductCodFee = allocated.DeductCodFee;
                }

                // Stamps the editor on the entity before it is serialized, so DataAfter already
                // contains the new update fields.
                orderFin = orderFin.UpdateUpdation(model.UpdatedBy, model.UpdatedByUserName);

                // Taken after every derived field has been set, so the track entry shows the final
                // values that are about to be saved.
                var newvalue = JsonConvert.SerializeObject(orderFin, Formatting.None,
       new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });

                // The save happens before the track entry is written. If track creation throws,
                // the finance change has already been persisted, and the result becomes ERROR.
                await _orderFinRepository.UpdateAsync(orderFin);

                // OrderId is taken from orderFin.Id, which matches the order id. The entry carries
                // the full JSON before and after, not a summary.
                var track = new OrderTrackModel()
                {
                    OrderId = orderFin.Id,
                    OrderCode = orderFin.Order.Code,
                    Name = "Cập nhật tài chính",
                    OrderTrackType = OrderTrackType.STATUS_CHANGE,
                    TrackActionType = TrackActionType.UPDATE,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    ActionSource = ActionSource.WEB,
                    PhoneContact = "",
                    DataBefore = oldvalue,
                    DataAfter = newvalue,
                };

                await _orderTrackService.CreateAsync(track);
            }
            catch (Exception ex)
            {
                // Reports the raw exception message to the caller.
                result.Result = Result.ERROR;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Fully recalculates freight for an order. It computes chargeable weight from the live
        /// packages and reads the attribute snapshot taken at creation. The fee comes either per
        /// goods line, when packages have categories, or from one order-level ward lookup. It then
        /// saves Order, OrderFin and every package, and always writes a MONEY_UPDATE track entry,
        /// whether or not the total changed.
        /// </summary>
        public async Task<BaseResult> UpdateOrderFinAsync(int orderId, int updatedBy, string updatedByUserName)
        {
            var result = new BaseResult();

            try
            {
                // Lấy thông tin đơn hàng
                var order = await _orderRepository.Query()
                    .Include(o => o.Addresses)
                    .Include(o => o.Packages.Where(p => !p.IsDeleted))
                    .Where(o => o.Id == orderId)
                    .FirstOrDefaultAsync();

                // A non-positive id is treated the same as a missing order.
                if (order == null || order.Id <= 0)
                {
                    result.Result = Result.FAIL;
                    result.Message = "Không tìm thấy đơn hàng";
                    return result;
                }

                // Kiểm tra xem có người thu cước chưa
                var existingFin = await _orderFinRepository.Query().FirstOrDefaultAsync(f => f.Id == orderId);
                // A missing finance row is not rejected here. It is checked again after the fee is
                // computed, so fee lookups can run before that failure.
                if (existingFin != null)
                {
                    if (existingFin.SourceFeeCashierId > 0 || existingFin.DestFeeCashierId > 0 ||
                        existingFin.CodCashierId > 0 || existingFin.TransferFeeCashierId > 0)
                    {
                        result.Result = Result.FAIL;
                        result.Message = "Không thể tính toán lại cước phí vì đã có người thu tiền!";
                        return result;
                    }
                }

                // Tính lại trọng lượng (giống logic khi tạo đơn)
                decimal totalWeight = 0;
                // Holds one line per package. The lines are joined into the track entry so the
                // weight behind the new fee can be checked later.
                var weightDebugInfo = new List<string>();
                // With no live packages the loop is skipped, totalWeight stays 0, and the weight
                // check below fails the request.
                if (order.Packages != null && order.Packages.Any())
                {
                    foreach (var package in order.Packages)
                    {
                        // Dimensions and quantity are passed as well as actual weight. The result
                        // is the chargeable weight for all units of the package, not for one unit.
                        var chargeableWeight = _orderFinCalculationService.CalculateChargeableWeight(
                            package.Weight, package.Length, package.Width, package.Height, package.Quantity);

                        package.SubTotalWeight = (int)chargeableWeight;
                        // Summing keeps the decimal value. Only SubTotalWeight, set on the line
                        // above, is truncated to int. For example, 1499.7 is stored as 1499 there
                        // but adds 1499.7 here.
                        totalWeight += chargeableWeight;

                        // Recovers a per-unit figure for the log only, guarding against zero
                        // quantity. For example, a total of 3000 with Quantity 2 logs Charge=1500g
                        // and Total=3000g.
                        decimal chargeableWeightPerPackage = package.Quantity > 0 ? chargeableWeight / package.Quantity : 0;
                        weightDebugInfo.Add($"Package {package.Id}: " +
                            $"Actual={package.Weight:F0}g, " +
                            $"Charge={chargeableWeightPerPackage:F0}g, " +
                            $"Qty={package.Quantity}, " +
                            $"Total={chargeableWeight:F0}g");
                    }
                }

                // A zero or negative total means no package produced a usable weight, so no ward
                // lookup is attempted.
                if (totalWeight <= 0)
                {
                    result.Result = Result.FAIL;
                    result.Message = "Không tính toán được trọng lượng đơn hàng";
                    return result;
                }

                // Lấy địa chỉ nguồn và đích
                if (order.Addresses == null || !order.Addresses.Any())
                {
                    result.Result = Result.FAIL;
                    result.Message = "Đơn hàng không có địa chỉ";
                    return result;
                }

                // Takes the first address of each type. Any further SOURCE or DESTINATION rows are
                // ignored.
                var sourceAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.SOURCE);
                var destAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.DESTINATION);

                // Both ends need a positive WardId because the fee lookups are ward-based.
                if (sourceAddress == null || destAddress == null || sourceAddress.WardId <= 0 || destAddress.WardId <= 0)
                {
                    result.Result = Result.FAIL;
                    result.Message = "Địa chỉ nguồn hoặc đích trên đơn không hợp lệ";
                    return result;
                }

                // Lấy các thuộc tính hàng hóa đã snapshot khi tạo đơn (source of truth),
                // KHÔNG lấy từ giá trị hiện tại. Nhờ vậy mọi recalc tài chính sau này
                // luôn dùng lại cùng bảng giá đã chốt lúc tạo đơn.
                var selectedAttributes = await BuildSelectedAttributesFromSnapshot(order.Id);

                // Must run after the weight loop, because per-line weights come from the
                // SubTotalWeight values set there. A null result means no package has a goods
                // category, and the single order-level lookup below is used instead.
                var feeByPackages = await CalculateFeeByPackageGoodsAsync(order, sourceAddress.WardId, destAddress.WardId);
                // A failed per-line lookup fails the whole recalculation with that line's message.
                // Nothing is saved.
                if (feeByPackages != null && feeByPackages.Result != Result.SUCCESS)
                {
                    result.Result = Result.FAIL;
                    result.Message = feeByPackages.Message;
                    return result;
                }

                // The order-level request carries the combined weight, the order's category and
                // the snapshot attributes. It is sent only when there is no per-package result.
                var feeModel = new FeeByWardModel()
                {
                    CustomerId = order.CustomerId,
                    SourceWardId = sourceAddress.WardId,
                    DestWardId = destAddress.WardId,
                    Weight = totalWeight,
                    GoodsCategoryId = order.GoodsCategoryId,
                    GoodsAttributes = selectedAttributes,
                };

                // Stays null on the per-package path. The null-forgiving use further down is
                // reached only on the other path, where this has been assigned and checked.
                FeeResult? feeResult = null;
                // Exactly one fee source is queried: per-package lines or one ward lookup, never
                // both.
                if (feeByPackages == null)
                {
                    feeResult = await _feeService.GetFeeByWard(feeModel, _mapApiKey);
                    if (feeResult.Result != Result.SUCCESS)
                    {
                        result.Result = Result.FAIL;
                        result.Message = "Không tính được phí: " + feeResult.Message;
                        return result;
                    }
                }

                // Cập nhật OrderFin
                var orderFin = await _orderFinRepository.Query().FirstOrDefaultAsync(o => o.Id == order.Id);
                // This check follows the fee lookups, so a missing finance row is only reported
                // after those calls have run.
                if (orderFin == null || orderFin.Id <= 0)
                {
                    result.Result = Result.FAIL;
                    result.Message = "Không tìm thấy thông tin tài chính đơn hàng";
                    return result;
                }

                // Lưu giá trị cũ để tạo track log
                var oldTotalFee = orderFin.TotalFee;
                // Old Fee and TotalFee are kept in order to compare them with the new total and
                // describe both in the track entry.
                var oldFee = orderFin.Fee;

                // Tính lại cước vận chuyển theo cờ fix-fee từ danh mục mặt hàng
                if (feeByPackages != null)
                {
                    // The per-package sum has already had each line's fixed-price rule applied, so
                    // it is stored as is.
                    orderFin.Fee = feeByPackages.Fee;
                }
                else
                {
                    // The fixed-price flag is resolved from the order category and the snapshot
                    // attributes, the same inputs used for the fee lookup.
                    var pricing = await _goodsCategoryPricingService.ResolveAsync(order.GoodsCategoryId, selectedAttributes);
                    orderFin.Fee = _orderFinCalculationService.ResolveFee(pricing.IsFixedPrice, feeResult!.Fee);
                }
                // COD fee follows the stored CollectAmount, which this method does not change.
                orderFin.CodFee = _orderFinCalculationService.CalculateCodFee(orderFin.CollectAmount);
                // Truncated to whole units. For example, 2500.8 is stored as 2500.
                orderFin.ChargeWeight = (int)totalWeight;

                // Cập nhật phân bổ phí dựa trên phương thức thu
                var newTotalFee = orderFin.TotalFee;
                // newTotalFee is read after Fee and CodFee are reassigned. The current SourceFee
                // is passed so the allocation can take the existing sender share into account.
                var allocation = _orderFinCalculationService.AllocateByPayFeeType(orderFin.PayFeeType, newTotalFee, orderFin.SourceFee);
                // With no allocation, the whole total moves to the receiver. For example, a
                // newTotalFee of 45000 gives SourceFee 0 and DestFee 45000.
                if (allocation != null)
                {
                    orderFin.SourceFee = allocation.SourceFee;
                    orderFin.DestFee = allocation.DestFee;
                    // Không phân bổ chuyển khoản khi trả cả COD và cước từ đầu
                    if (orderFin.PayFeeType != PayFeeType.SenderPayFullAll)
                    {
                        // For SenderPayFullAll these two fields keep their stored values. Only the
                        // source and destination shares are refreshed.
                        orderFin.TransferFee = allocation.TransferFee;
                        orderFin.DeductCodFee = allocation.DeductCodFee;
                    }
                }
                else
                {
                    orderFin.SourceFee = 0;
                    orderFin.DestFee = newTotalFee;
                }

                // Update audit trail
                order = order.UpdateCommonInt(updatedBy, updatedByUserName);
                // Both entities are stamped with the same user before saving.
                orderFin = orderFin.UpdateUpdation(updatedBy, updatedByUserName);

                // Lưu Order và OrderFin
                await _orderRepository.UpdateAsync(order);
                // Order is saved first and then the finance row. A failure between them leaves
                // Order saved without the new fees.
                await _orderFinRepository.UpdateAsync(orderFin);

                // Update sub-total weight cho các packages
                foreach (var package in order.Packages)
                {
                    package.UpdatedBy = updatedBy;
                    package.UpdatedByUserName = updatedByUserName;
                    package.UpdatedTime = DateTimeHelper.CurrentTime();
                    // Each package is saved on its own, carrying the SubTotalWeight set earlier
                    // plus the audit fields. This loop uses order.Packages without the null check
                    // applied to it earlier.
                    await _orderPackageRepository.UpdateAsync(package);
                }

                // Tạo track log
                if (oldTotalFee != newTotalFee)
                {
                    // Records both totals and the old transport fee. It also records the new fee,
                    // COD fee, total weight in grams and kilograms, and the per-package weight
                    // lines. For example, 2500g shows as 2.50kg.
                    var track = new OrderTrackModel()
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"Tính lại cước: {CurrencyHelper.FormatCurrency(oldTotalFee)} → {CurrencyHelper.FormatCurrency(newTotalFee)}",
                        OrderTrackType = OrderTrackType.MONEY_UPDATE,
                        TrackActionType = TrackActionType.UPDATE,
                        PicId = updatedBy,
                        PicUserName = updatedByUserName,
                        UpdatedBy = updatedBy,
                        UpdatedByUserName = updatedByUserName,
                        ActionSource = ActionSource.WEB,
                        PhoneContact = "",
                        DataBefore = $"Cước cũ: {CurrencyHelper.FormatCurrency(oldTotalFee)} (Phí VC: {CurrencyHelper.FormatCurrency(oldFee)})",
                        DataAfter = $"Cước mới: {CurrencyHelper.FormatCurrency(newTotalFee)} " +
                                   $"(Phí VC: {CurrencyHelper.FormatCurrency(orderFin.Fee)}, COD: {CurrencyHelper.FormatCurrency(orderFin.CodFee)}) " +
                                   $"| Trọng lượng: {totalWeight:F0}g ({totalWeight / 1000:F2}kg) " +
                                   $"| {string.Join("; ", weightDebugInfo)}"
                    };
                    // Written only after every save has succeeded.
                    await _orderTrackService.CreateAsync(track);
                }
                else
                {
                    // Vẫn log track ngay cả khi không thay đổi để biết đã recalc
                    var track = new OrderTrackModel()
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"Tính lại cước - Không thay đổi: {CurrencyHelper.FormatCurrency(newTotalFee)}",
                        OrderTrackType = OrderTrackType.MONEY_UPDATE,
                        TrackActionType = TrackActionType.UPDATE,
                        PicId = updatedBy,
                        PicUserName = updatedByUserName,
                        UpdatedBy = updatedBy,
                        UpdatedByUserName = updatedByUserName,
                        ActionSource = ActionSource.WEB,
                        PhoneContact = "",
                        DataBefore = $"Trọng lượng: {totalWeight:F0}g ({totalWeight / 1000:F2}kg)",
                        DataAfter = $"Phí VC: {CurrencyHelper.FormatCurrency(orderFin.Fee)}, COD: {CurrencyHelper.FormatCurrency(orderFin.CodFee)} | {string.Join("; ", weightDebugInfo)}"
                    };
                    // This entry is written even when nothing changed, so each recalculation
                    // leaves a record of the weight it used.
                    await _orderTrackService.CreateAsync(track);
                }

                // The success message repeats the new total and the weight in kilograms with two
                // decimals.
                result.Result = Result.SUCCESS;
                result.Message = $"Cập nhật cước thành công. Cước mới: {CurrencyHelper.FormatCurrency(newTotalFee)} (Trọng lượng: {(totalWeight / 1000):F2}kg)";
            }
            catch (Exception ex)
            {
                // Any failure after the first step, including a failed save, is reported as ERROR
                // with a prefixed message.
                result.Result = Result.ERROR;
                result.Message = "Lỗi hệ thống khi tính lại cước: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Resolve phí gốc route (bảng giá khu vực) theo trọng lượng tính cước của đơn.
        /// Trả về null nếu không đủ thông tin hoặc không tính được phí.
        /// </summary>
        private async Task<decimal?> ResolveRouteFeeForOrderAsync(int orderId, int? goodsCategoryId)
        {
            // Reloads the order on its own instead of reusing the caller's entity, so it reads the
            // stored addresses and non-deleted packages.
            var order = await _orderRepository.Query()
                .Include(o => o.Addresses)
                .Include(o => o.Packages.Where(p => !p.IsDeleted))
                .FirstOrDefaultAsync(o => o.Id == orderId);

            // Every early exit returns null. The caller then either keeps the old Fee or applies
            // only the fixed-price rule.
            if (order == null || order.Packages == null || !order.Packages.Any())
            {
                return null;
            }

            if (order.Addresses == null || !order.Addresses.Any())
            {
                return null;
            }

            var sourceAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.SOURCE);
            var destAddress = order.Addresses.FirstOrDefault(a => a.AddressType == AddressType.DESTINATION);
            // Uses the same validity rule for the two ends as UpdateOrderFinAsync.
            if (sourceAddress == null || destAddress == null || sourceAddress.WardId <= 0 || destAddress.WardId <= 0)
            {
                return null;
            }

            // Sums chargeable weight directly without touching SubTotalWeight. This path therefore
            // writes nothing to the packages.
            var totalWeight = order.Packages.Sum(p =>
                _orderFinCalculationService.CalculateChargeableWeight(
                    p.Weight, p.Length, p.Width, p.Height, p.Quantity));

            // An order whose packages all weigh zero yields no route fee, not a zero fee.
            if (totalWeight <= 0)
            {
                return null;
            }

            // Attributes come from the stored snapshot, while the category is the one passed in,
            // so a new category can be priced before it is saved.
            var feeModel = new FeeByWardModel
            {
                CustomerId = order.CustomerId,
                SourceWardId = sourceAddress.WardId,
                DestWardId = destAddress.WardId,
                Weight = totalWeight,
                GoodsCategoryId = goodsCategoryId,
                GoodsAttributes = await BuildSelectedAttributesFromSnapshot(orderId),
            };

            // The fixed-price rule is not applied here. The caller decides how to use the raw
            // route fee.
            var feeResult = await _feeService.GetFeeByWard(feeModel, _mapApiKey);
            // A failed lookup is reduced to null, and its message is dropped.
            return feeResult.Result == Result.SUCCESS ? feeResult.Fee : null;
        }

        /// <summary>
        /// Tính phí đơn nhiều hàng — mỗi dòng dùng danh mục riêng và cộng tổng.
        /// </summary>
        private async Task<FeeResult?> CalculateFeeByPackageGoodsAsync(Order order, int sourceWardId, int destWardId)
        {
            // Re-filters deleted packages even though the loaded collection is already filtered,
            // so callers may pass an order loaded either way.
            var packages = order.Packages?.Where(p => !p.IsDeleted).ToList();
            // Null is returned when there are no packages or none has a category. That tells the
            // caller to use the order-level lookup, unlike a FAIL result.
            if (packages == null || packages.Count == 0)
            {
                return null;
            }

            // One package with a category is enough to price the whole order per line.
            if (!packages.Any(p => p.GoodsCategoryId > 0))
            {
                return null;
            }

            // Keys are package ids. A package with no stored attributes is simply missing from the
            // dictionary.
            var attributesByPackage = await BuildSelectedAttributesByPackageAsync(order.Id);

            // GoodsLineGrouper.Merge turns the per-package lines into the goods lines that are
            // priced. Weight is each package's SubTotalWeight, so the caller must set it first.
            var lines = GoodsLineGrouper.Merge(packages.Select(package =>
            {
                // The TryGetValue result is ignored. A package without an entry gets null
                // attributes.
                attributesByPackage.TryGetValue(package.Id, out var selected);
                return new GoodsLineModel
                {
                    GoodsCategoryId = package.GoodsCategoryId,
                    Weight = package.SubTotalWeight,
                    GoodsAttributes = selected,
                    Name = package.Name,
                };
            }));

            // Each line's fee goes through its own fixed-price rule before it is added. For
            // example, lines of 20000 and 15000 give a total of 35000.
            decimal totalFee = 0;
            // The lines are priced one after another. Nothing is totalled if an earlier line
            // fails.
            foreach (var goodsLine in lines)
            {
                // Each line is sent to the same wards and customer, with its own weight, category
                // and attributes.
                var lineModel = new FeeByWardModel
                {
                    CustomerId = order.CustomerId,
                    SourceWardId = sourceWardId,
                    DestWardId = destWardId,
                    Weight = goodsLine.Weight,
                    GoodsCategoryId = goodsLine.GoodsCategoryId,
                    GoodsAttributes = goodsLine.GoodsAttributes,
                };

                // One fee call per goods line, so the number of lookups grows with the number of
                // lines.
                var lineResult = await _feeService.GetFeeByWard(lineModel, _mapApiKey);
                // The first failing line ends the calculation, and no partial total is returned.
                if (lineResult.Result != Result.SUCCESS)
                {
                    // Falls back to the generic word for goods when the line has no usable name.
                    var lineName = string.IsNullOrWhiteSpace(goodsLine.Name) ? "hàng hóa" : goodsLine.Name;
                    return new FeeResult
                    {
                        Result = Result.FAIL,
                        Message = $"Không tính được phí cho {lineName}: {lineResult.Message}"
                    };
                }

                // Pricing is resolved separately for each line because each line can have its own
                // category and attributes.
                var pricing = await _goodsCategoryPricingService.ResolveAsync(goodsLine.GoodsCategoryId, goodsLine.GoodsAttributes);
                totalFee += _orderFinCalculationService.ResolveFee(pricing.IsFixedPrice, lineResult.Fee);
            }

            // Success carries only Fee, and the caller stores it directly as the order's freight.
            return new FeeResult
            {
                Result = Result.SUCCESS,
                Fee = totalFee
            };
        }

        /// <summary>
        /// Reads the attributes saved for the order and reshapes them into the request form used
        /// for fee lookups and pricing. No rows yields an empty list, not null.
        /// </summary>
        private async Task<List<SelectedGoodsAttributeModel>> BuildSelectedAttributesFromSnapshot(int orderId)
        {
            // These rows are the per-order snapshot. The per-package set is read separately by
            // BuildSelectedAttributesByPackageAsync.
            var snapshots = await _orderGoodsAttributeService.GetByOrderIdAsync(orderId);

            // Both null and empty are normalised to an empty list, so callers never receive null.
            if (snapshots == null || snapshots.Count == 0)
            {
                return new List<SelectedGoodsAttributeModel>();
            }

            return BuildSelected(snapshots);
        }

        /// <summary>
        /// Returns the service's dictionary unchanged, keyed by package id.
        /// </summary>
        private async Task<Dictionary<int, List<SelectedGoodsAttributeModel>>> BuildSelectedAttributesByPackageAsync(int orderId)
        {
            var byPackage = await _orderGoodsAttributeService.GetSelectedByPackageAsync(orderId);
            return byPackage;
        }

        /// <summary>
        /// Collapses attribute rows into one selection per AttributeId. Options are deduplicated,
        /// and text and number values come from the first row of each group.
        /// </summary>
        private static List<SelectedGoodsAttributeModel> BuildSelected(IEnumerable<OrderGoodsAttributeItem> snapshots)
        {
            // The output order follows the order in which attributes first appear in the input.
            return snapshots
                .GroupBy(s => s.AttributeId)
                .Select(g =>
                {
                    // Rows without an option are skipped. For example, option ids 2, 2 and 7
                    // become the list [2, 7].
                    var optionIds = g.Where(x => x.OptionId.HasValue)
                        .Select(x => x.OptionId!.Value)
                        .Distinct()
                        .ToList();

                    // Only the first row's ValueText and ValueNumber are used. Values on later
                    // rows of the same attribute are not read.
                    var first = g.First();

                    // Exactly one option fills OptionId, two or more fill OptionIds, and none
                    // leaves both null. For example, [3] gives OptionId 3, while [2, 7] gives
                    // OptionIds [2, 7].
                    return new SelectedGoodsAttributeModel
                    {
                        AttributeId = g.Key,
                        OptionId = optionIds.Count == 1 ? optionIds[0] : null,
                        OptionIds = optionIds.Count > 1 ? optionIds : null,
                        ValueText = first.ValueText,
                        ValueNumber = first.ValueNumber
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Records a cashier collecting money for an order, either the source fee at check-in or
        /// the destination fee plus COD at the charging stage. It works out the amount collected,
        /// may switch PayFeeType to match who actually paid, saves the finance row, and logs the
        /// amount.
        /// </summary>
        public async Task<BaseResult> Collect(CollectMoneyModel model)
        {
            var result = new BaseResult();
            // model.Id is used as both the finance id and the order id, which matches the
            // shared-id rule.
            var orderFin = await _orderFinRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
            // OrderOps is included because the physical status decides which collection is
            // allowed.
            var order = await _orderRepository.Query().Include(o => o.OrderOps).FirstOrDefaultAsync(c => c.Id == model.Id);
            // The stage is looked up before any checks, so it runs even when the order turns out
            // to be missing.
            var stage = await GetFeeStageByUserId(model.UpdatedBy);

            decimal totalCollect = 0;
            // The order, the finance row and the operations row must all exist with positive ids.
            // Otherwise nothing is saved and no track entry is written.
            if (order != null && order.Id > 0 && orderFin != null && orderFin.Id > 0 && order.OrderOps != null && order.OrderOps.Id > 0)
            {
                // Any Type other than SOURCE_FEE or DEST_FEE leaves totalCollect at 0, but still
                // reaches the save and the track entry.
                switch (model.Type)
                {
                    case CollectMoneyType.SOURCE_FEE:
                        // The source fee can be collected only while the order is physically at
                        // source check-in.
                        if (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.SOURCE_CHECK_IN)
                        {
                            // The current cashier fields are overwritten on every source
                            // collection. The original cashier fields below are written only once.
                            orderFin.SourceFeeCashierId = model.UpdatedBy;
                            orderFin.SourceFeeCashierUsername = model.UpdatedByUserName;
                            orderFin.SourceFeeStage = stage;

                            // Ghi nhận bên thu tiền gốc — chỉ ghi ở lần thu đầu tiên,
                            // dùng để xác định bên thực sự cầm tiền cước nguồn.
                            if (orderFin.OriginalSourceFeeCashierId == null)
                            {
                                // Set only while OriginalSourceFeeCashierId is null, so a repeat
                                // collection keeps the first cashier and the first time.
                                orderFin.OriginalSourceFeeCashierId = model.UpdatedBy;
                                orderFin.OriginalSourceFeeCashierUsername = model.UpdatedByUserName;
                                orderFin.SourceFeeCollectedTime = DateTimeOffset.Now;
                            }

                            // Franchise mode: số tiền thu cước nguồn được chốt ở lần thu đầu tiên
                            // và dùng lại cho các lần thu sau.
                            var isFranchiseMode = _franchiseLedger != null
                                && await _franchiseLedger.IsWalletInvolvedAsync(order.Id, operatorAgencyId: 0);
                            // This switch chooses the amount and, for the receiver and transfer
                            // types, changes the pay type to sender-paid.
                            switch (orderFin.PayFeeType)
                            {
                                // The sender pays the full total here. In franchise mode the first
                                // collected amount is stored and reused. For example, if 30000 was
                                // taken first and TotalFee later becomes 35000, the next
                                // collection still uses 30000.
                                case PayFeeType.SenderPayShip:
                                    totalCollect = orderFin.TotalFee;
                                    if (isFranchiseMode)
                                    {
                                        if (orderFin.SourceFeeCollectedAmount.HasValue)
                                            totalCollect = orderFin.SourceFeeCollectedAmount.Value;
                                        else
                                            orderFin.SourceFeeCollectedAmount = totalCollect;
                                    }
                                    break;
                                // Outside franchise mode, collecting from the sender turns a
                                // receiver or transfer order into SenderPayShip for the full
                                // total.
                                case PayFeeType.Receiver:
                                case PayFeeType.Transfer:
                                    // Đơn có bưu cục tham gia: hình thức trả cước cố định từ khi tạo đơn,
                                    // không chuyển sang người gửi trả được.
                                    if (isFranchiseMode)
                                    {
                                        result.Result = Result.FAIL;
                                        result.Message = "Đơn có bưu cục tham gia: hình thức trả cước cố định từ khi tạo đơn"
                                            + " — không thu cước người gửi cho đơn Người nhận trả / Chuyển khoản."
                                            + " Sửa hình thức trả cước trên đơn trước nếu cần.";
                                        return result;
                                    }
                                    totalCollect = orderFin.TotalFee;
                                    // The pay type is changed only on the saved finance row. No
                                    // reallocation of SourceFee or DestFee happens here.
                                    orderFin.PayFeeType = PayFeeType.SenderPayShip;
                                    break;
                                // Only the sender's share is collected here, with the same
                                // first-amount rule as SenderPayShip in franchise mode.
                                case PayFeeType.SenderPayFullAll:
                                    totalCollect = orderFin.SourceFee;
                                    if (isFranchiseMode)
                                    {
                                        if (orderFin.SourceFeeCollectedAmount.HasValue)
                                            totalCollect = orderFin.SourceFeeCollectedAmount.Value;
                                        else
                                            orderFin.SourceFeeCollectedAmount = totalCollect;
                                    }
                                    break;
                                // Orders paid in the app have nothing to collect. The method
                                // returns before saving or logging.
                                case PayFeeType.ExternalPayFee:
                                    result.Result = Result.FAIL;
                                    result.Message = "Đơn trả cước trên app, không thu cước tại đây.";
                                    return result;
                                default:
                                    result.Result = Result.FAIL;
                                    result.Message = "Không xác định được kiểu thu tiền";
                                    return result; 
                            }
                        }
                        else
                        {
                            result.Result = Result.FAIL;
                            result.Message = "Trạng thái đơn hàng không hợp lệ, trạng thái hiện tại là " + EnumHelper.GetDescription(order.OrderOps.Status) + " và " + EnumHelper.GetDescription(order.OrderOps.PhysicalStatus);
                        }
                        break;
                    case CollectMoneyType.DEST_FEE:
                        // Destination collection is allowed only while the order is physically at
                        // the charging stage.
                        if (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.DEST_CHARGING)
                        {
                            // The destination fee and COD are collected together, so both sets of
                            // cashier fields get the same user.
                            orderFin.DestFeeCashierId = model.UpdatedBy;
                            orderFin.DestFeeCashierUsername = model.UpdatedByUserName;
                            orderFin.CodCashierId = model.UpdatedBy;
                            orderFin.CodCashierUsername = model.UpdatedByUserName;
                            orderFin.DestFeeStage = stage;

                            // Ghi nhận bên thu tiền gốc (cước đích + COD) — chỉ ghi ở lần thu đầu tiên.
                            if (orderFin.OriginalDestFeeCashierId == null)
                            {
                                // As at the source, each original-cashier block is written only
                                // while its id is still null.
                                orderFin.OriginalDestFeeCashierId = model.UpdatedBy;
                                orderFin.OriginalDestFeeCashierUsername = model.UpdatedByUserName;
                                orderFin.DestFeeCollectedTime = DateTimeOffset.UtcNow;
                            }
                            if (orderFin.OriginalCodCashierId == null)
                            {
                                orderFin.OriginalCodCashierId = model.UpdatedBy;
                                orderFin.OriginalCodCashierUsername = model.UpdatedByUserName;
                                orderFin.CodCollectedTime = DateTimeOffset.UtcNow;
                            }

                            // Giai đoạn COD theo bên thu tiền
                            if (stage == OrderFeeStage.ACCOUNTANT)
                            {
                                // Only the ACCOUNTANT fee stage maps to the accountant COD stage.
                                // BRANCH and FRANCHISE both map to BRANCH.
                                orderFin.CodStage = OrderCodStage.ACCOUNTANT;
                            }
                            else
                            {
                                orderFin.CodStage = OrderCodStage.BRANCH;
                            }
                            // The receiver pays the total fee plus the COD amount, except for
                            // SenderPayFullAll. For example, DestFee 20000 plus CollectAmount
                            // 500000 gives 520000.
                            switch (orderFin.PayFeeType)
                            {
                                // A sender-paid order whose fee is collected at the destination
                                // becomes a receiver-paid order.
                                case PayFeeType.SenderPayShip:
                                    orderFin.PayFeeType = PayFeeType.Receiver;
                                    totalCollect = orderFin.TotalFee + orderFin.CollectAmount;
                                    break;
                                case PayFeeType.Receiver:
                                    totalCollect = orderFin.TotalFee + orderFin.CollectAmount;
                                    break;
                                // Transfer is collected the same way as Receiver and is then
                                // relabelled as Receiver.
                                case PayFeeType.Transfer:
                                    totalCollect = orderFin.TotalFee + orderFin.CollectAmount;
                                    orderFin.PayFeeType = PayFeeType.Receiver;
                                    break;
                                case PayFeeType.SenderPayFullAll:
                                    // Cước nguồn đã thu ở đầu gửi — tại đích chỉ thu cước đích và COD.
                                    totalCollect = orderFin.DestFee + orderFin.CollectAmount;
                                    break;
                                // As at the source, app-paid orders stop here without any change
                                // being saved.
                                case PayFeeType.ExternalPayFee:
                                    result.Result = Result.FAIL;
                                    result.Message = "Đơn trả cước trên app, không thu cước tại đây.";
                                    return result;
                                default:
                                    result.Result = Result.FAIL;
                                    result.Message = "Không xác định được kiểu thu tiền";
                                    return result;
                            }
                        }
                        else
                        {
                            result.Result = Result.FAIL;
                            result.Message = "Trạng thái đơn hàng không hợp lệ, trạng thái hiện tại là " + EnumHelper.GetDescription(order.OrderOps.Status) + " và " + EnumHelper.GetDescription(order.OrderOps.PhysicalStatus);
                        }
                        break;
                    // Unknown collection types are not rejected at this point. See the note on the
                    // outer switch.
                    default:
                        break;
                }

                // The finance row is saved once after the switch, carrying the cashier, stage and
                // pay-type changes together.
                await _orderFinRepository.UpdateAsync(orderFin);

                // The track name is the cashier's user name, the word for collecting, and the
                // formatted amount. No before and after data is attached.
                var track = new OrderTrackModel()
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    Name = model.UpdatedByUserName + " thu " + CurrencyHelper.FormatCurrency(totalCollect),
                    OrderTrackType = OrderTrackType.MONEY_UPDATE,
                    TrackActionType = TrackActionType.COLLECT_MONEY,
                    PicId = model.UpdatedBy,
                    PicUserName = model.UpdatedByUserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    ActionSource = ActionSource.WEB,
                    PhoneContact = ""
                };   
                
                // Written after the save, so a failure here leaves the collection recorded without
                // its track entry.
                await _orderTrackService.CreateAsync(track);
            }
            else
            {
                // Reached when any of the three records is missing or has a non-positive id.
                result.Result = Result.FAIL;
                result.Message = "Không tìm thấy đơn hàng";
            }

            return result;
        }

        /// <summary>
        /// Maps a user's roles to the fee stage stored with a collection. Accountant-level roles
        /// take priority over DRIVER, and everyone else falls back to BRANCH.
        /// </summary>
        private async Task<OrderFeeStage> GetFeeStageByUserId(int userId)
        {
            // A user with no roles skips both checks and gets BRANCH.
            var roles = await _userService.GetRolesAsync(userId);
            if (roles.Any())
            {
                // FOUNDER, CO-FOUNDER and ACCOUNTANT all give the ACCOUNTANT stage.
                var superAdminRole = new List<string>() { "FOUNDER", "CO-FOUNDER", "ACCOUNTANT" };
                var driverRole = new List<string>() { "DRIVER" };
                // Role names are uppercased, so the match ignores case. For example, "accountant"
                // matches ACCOUNTANT.
                var r = roles.Select(u => u.ToUpper()).ToList();
                
                // Checked first, so a user with both an accountant-level role and DRIVER gets
                // ACCOUNTANT.
                if (r.Any(role => superAdminRole.Contains(role)))
                {
                    return OrderFeeStage.ACCOUNTANT;
                }

                // DRIVER alone gives the FRANCHISE stage.
                if (r.Any(role => driverRole.Contains(role)))
                {
                    return OrderFeeStage.FRANCHISE;
                }
            }
            // Roles that match neither list give BRANCH.
            return OrderFeeStage.BRANCH;
        }
    }
}
