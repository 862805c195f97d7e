/*
 * Creates delivery orders from client models and lists orders for a user or an agency. The public
 * Create converts package sizes to grams and millimetres, sums chargeable weight, then checks the
 * VAT info and pay fee type. It quotes fees through GetOrderFin, may apply one automatic promotion
 * and quote again, and checks payment with the franchise ledger. It then builds the entity with
 * addresses, packages, operations and agencies, and hands it to the private Create, which
 * generates a code, inserts and retries. Goods attributes and promotion usage are saved only after
 * a successful insert. Search, SearchByAgency and GetAgencyScopeAsync narrow the order query by
 * role, creator or agency scope before SearchFilteredAsync pages it.
 */
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Filters;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Dapper;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Fees;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Lada.Framework.Data.Domains.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Microsoft.AspNetCore.SignalR;
using Lada.Framework.Data.Domains.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public partial class OrderService : IOrderService
    {
        /// <summary>
        /// These read-only dependencies are assigned in the constructor below; several are used
        /// only by other methods of this partial class.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly IFranchiseLedgerService _franchiseLedger;
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderTrack> _orderTrackRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IFeeService _feeService;
        private readonly IOrderTrackService _orderTrackService;
        private readonly ILocationService _locationService;
        private readonly IUserService _userService;
        private readonly IUnifiedMediaService _unifiedMediaService;
        private readonly IVatInfoService _vatInfoService;
        private readonly ICustomerService _customerService;
        private readonly IFeeQuoteEngine _feeQuoteEngine;
        private readonly IExcelFileService _excelFileService;
        private readonly IOrderGoodsAttributeService _orderGoodsAttributeService;
        private readonly IOrderFinCalculationService _orderFinCalculationService;
        private readonly IOrderPermissionService _orderPermissionService;
        private readonly IGoodsCategoryPricingService _goodsCategoryPricingService;
        private readonly IUserRepository<User> _userRepository;
        private readonly IRepository<Agency> _agencyRepository;
        /// <summary>
        /// The two promotion services serve only the public Create: one picks the automatic
        /// promotion before the order exists, the other records its usage once the insert has
        /// succeeded.
        /// </summary>
        private readonly Soldevel.BackEnd.Infrastructures.Services.Promotions.IPromotionAutoApplyService _promotionAutoApplyService;
        private readonly Soldevel.BackEnd.Infrastructures.Services.Promotions.IPromotionValidationService _promotionValidationService;
        /// <summary>
        /// Each parameter is stored as given with no null check, so a missing dependency shows up
        /// only when a method that uses it runs.
        /// </summary>
        public OrderService(IDbConnection dbConnection,
            IFeeService feeService,
            IRepository<Order> orderRepository,
            IRepository<OrderTrack> orderTrackRepository,
            IRepository<Media> mediaRepository,
            ILocationService locationService,
            IUserService userService,
            IOrderTrackService orderTrackService,
            IUnifiedMediaService unifiedMediaService,
            IVatInfoService vatInfoService,
            IFeeQuoteEngine feeQuoteEngine,
            ICustomerService customerService,
            IExcelFileService excelFileService,
            IOrderGoodsAttributeService orderGoodsAttributeService,
            IOrderFinCalculationService orderFinCalculationService,
            IOrderPermissionService orderPermissionService,
            IGoodsCategoryPricingService goodsCategoryPricingService,
            IFranchiseLedgerService franchiseLedger,
            IUserRepository<User> userRepository,
            IRepository<Agency> agencyRepository,
            Soldevel.BackEnd.Infrastructures.Services.Promotions.IPromotionAutoApplyService promotionAutoApplyService,
            Soldevel.BackEnd.Infrastructures.Services.Promotions.IPromotionValidationService promotionValidationService)
        {
            _promotionAutoApplyService = promotionAutoApplyService;
            _promotionValidationService = promotionValidationService;
            _userRepository = userRepository;
            _agencyRepository = agencyRepository;
            _franchiseLedger = franchiseLedger;
            _goodsCategoryPricingService = goodsCategoryPricingService;
            _dbConnection = dbConnection;
            _feeService = feeService;
            _orderRepository = orderRepository;
            _orderTrackRepository = orderTrackRepository;
            _mediaRepository = mediaRepository;
            _locationService = locationService;
            _userService = userService;
            _orderTrackService = orderTrackService;
            _unifiedMediaService = unifiedMediaService;
            _vatInfoService = vatInfoService;
            _feeQuoteEngine = feeQuoteEngine;
            _customerService = customerService;
            _excelFileService = excelFileService;
            _orderGoodsAttributeService = orderGoodsAttributeService;
            _orderFinCalculationService = orderFinCalculationService;
            _orderPermissionService = orderPermissionService;
        }

        /// <summary>
        /// Never returns null. For an id of zero or less, or an id with no row, it returns a
        /// freshly constructed Order, so callers tell "not found" apart by checking Id &gt; 0.
        /// </summary>
        public async Task<Order> GetByIdAsync(int orderId)
        {
            var result = new Order();
            if (orderId > 0)
            {
                var order = await _orderRepository.Query().FirstOrDefaultAsync(o => o.Id == orderId);
                // The Id > 0 test also drops a loaded row whose key is not positive, so such a row
                // counts the same as not found.
                if (order != null && order.Id > 0)
                {
                    result = order;
                }
            }
            return result;
        }

        /// <summary>
        /// Every validation failure returns before anything is written. The steps run in this
        /// order: weights, VAT, pay fee type, fee quote, promotion, ledger check, entity build,
        /// insert, then attribute saving. The package fields are overwritten in place, so the later
        /// steps see grams and millimetres and not the units the client sent.
        /// </summary>
        public async Task<OrderResult> Create(OrderModel model, string apiKey)
        {
            var result = new OrderResult();

            //calculate package weight, chargeble weight
            var totalWeight = 0m;
            // Holds one goods line per package, carrying its chargeable subtotal weight. It is
            // used later both to merge same-category lines for pricing and to pick a primary
            // category.
            List<Lada.Framework.DTO.GoodsLineModel> rawGoodsLines = new();
            if (model.Packages != null && model.Packages.Any())
            {
                foreach (var package in model.Packages)
                {
                    // A positive result from LayTrongLuongQuyUoc replaces the declared weight
                    // before unit conversion. A zero or negative result keeps the customer's own
                    // weight.
                    var voluemWeight = await LayTrongLuongQuyUoc(package);
                    if (voluemWeight > 0)
                    {
                        package.Weight = voluemWeight;
                    }
                    //thong tin sua cua khachs.convert ve dang g mm
                    var weightChargeble = package.Weight.ConvertWeightToGram();
                    // The dimensions are converted before they are written back, because
                    // CalculateChargeableWeight below needs the converted values.
                    int widthConvert = package.Width.ConvertDimensionToMillimeter();
                    int lengthConvert = package.Length.ConvertDimensionToMillimeter();
                    int heightConvert = package.Height.ConvertDimensionToMillimeter();

                    //khối lượng lưu, tính tiền là g mm
                    package.Weight = weightChargeble;
                    package.Width = widthConvert;
                    package.Length = lengthConvert;
                    package.Height = heightConvert;

                    //cal subtotal weight, chargebale weight
                    package.SubTotalWeight = _orderFinCalculationService.CalculateChargeableWeight((int)package.Weight, lengthConvert, widthConvert, heightConvert, package.Quantity);
                    // SubTotalWeight already covers the package quantity, so the sum is the
                    // order's chargeable weight. For example, subtotals of 1500 and 800 give a
                    // totalWeight of 2300, which is passed to every GetOrderFin call.
                    totalWeight += package.SubTotalWeight;
                    rawGoodsLines.Add(new Lada.Framework.DTO.GoodsLineModel {
                        GoodsCategoryId = package.GoodsCategoryId,
                        Weight = package.SubTotalWeight,
                        GoodsAttributes = package.GoodsAttributes,
                        Name = package.Name
                    });
                }
            }

            // Merge same-category lines if phân hàng was used
            bool hasPackageGoodsCategory = rawGoodsLines.Any(line => line.GoodsCategoryId > 0);
            // Merged lines go to fee quoting only when at least one package has a category id
            // above zero. Otherwise goodsLines stays null and GetOrderFin receives null.
            List<Lada.Framework.DTO.GoodsLineModel>? goodsLines = hasPackageGoodsCategory
                ? Lada.Framework.Infrastructures.Services.GoodsLineGrouper.Merge(rawGoodsLines)
                : null;

            // Sync primary GoodsCategoryId — prefer first package line with a category
            if (hasPackageGoodsCategory && !(model.GoodsCategoryId > 0))
            {
                // First cannot throw here, because hasPackageGoodsCategory guarantees a matching
                // line. The model's category is filled only when it is not already above zero.
                model.GoodsCategoryId = rawGoodsLines.First(line => line.GoodsCategoryId > 0).GoodsCategoryId;
            }

            // A VAT info id is checked only when it is positive. The record must exist and belong
            // to the same customer, or the call fails before any fee is quoted.
            if (model.OrderFin.VatInfoId.HasValue && model.OrderFin.VatInfoId.Value > 0)
            {
                var vatInfo = await _vatInfoService.GetByIdAsync(model.OrderFin.VatInfoId.Value);
                if (vatInfo == null || vatInfo.CustomerId != model.CustomerId)
                {
                    result.Result = Result.Failed;
                    result.Message = "Thông tin xuất hóa đơn VAT không hợp lệ hoặc không thuộc về khách hàng này";
                    return result;
                }
            }

            // The rule returns a non-null message when the pay fee type is rejected. The property
            // pattern binds that message and returns it as the failure text.
            if (Lada.Framework.Infrastructures.Services.OrderPaymentRules.ValidateRetiredPayFeeType(model.OrderFin.PayFeeType) is { } typeError)
            {
                result.Result = Result.Failed;
                result.Message = typeError;
                return result;
            }

            // Tính phí
            model.OrderFin = await GetOrderFin(model, totalWeight, apiKey, goodsLines);
            // The best automatic promotion at order close (T+0) discounts the carriage when the
            // order carries no discount of its own; the fees are quoted again with it.
            var autoPromotion = model.OrderFin.Discount == 0 && model.OrderFin.Fee > 0
                ? await _promotionAutoApplyService.FindBestPromotion(model.CustomerId, model.OrderFin.Fee)
                : null;
            // Both conditions must hold: Found is true and ProgramId is above zero. The discount
            // amount is written into Discount before the second quote, so the quoted totals are
            // computed with it.
            if (autoPromotion is { Found: true, ProgramId: > 0 })
            {
                model.OrderFin.Discount = autoPromotion.DiscountAmount;
                model.OrderFin = await GetOrderFin(model, totalWeight, apiKey, goodsLines);
            }
            // Zero on both the carriage fee and the goods attribute fee is treated as a quoting
            // failure, and no order is created.
            if (model.OrderFin.Fee == 0 && model.OrderFin.GoodsAttributeFee == 0)
            {
                result.Result = Result.Failed;
                result.Message = "Hệ thống tính cước gặp lỗi, vui lòng thử lại sau!";
                return result;
            }
            // Runs after the last fee quote, so TotalFee already includes any automatic discount.
            // A non-null message from the ledger stops the creation.
            var paymentError = await _franchiseLedger.ValidateOrderPaymentAsync(
                model.CustomerId,
                model.UpdatedBy,
                model.OrderFin.PayFeeType,
                model.OrderFin.CollectAmount,
                model.OrderFin.TotalFee);
            if (paymentError != null)
            {
                result.Result = Result.Failed;
                result.Message = paymentError;
                return result;
            }

            //mapping address
            model.SourceAddress.AddressType = AddressType.Source;
            model.DestAddress.AddressType = AddressType.Destination;
            // The list always starts with the source and destination entities. A return address,
            // when there is one, is appended third.
            var addresses = new List<OrderAddress> { model.SourceAddress.ToEntity(), model.DestAddress.ToEntity() };
            // With IsReturnSameAsSource set, a fresh copy of the source address replaces any
            // return address the client sent. Only the fields listed are copied, and the type is
            // set to Return.
            if (model.IsReturnSameAsSource && model.SourceAddress != null)
            {
                // Copy địa chỉ lấy hàng sang địa chỉ trả hàng
                model.ReturnAddress = new OrderAddressModel
                {
                    Name = model.SourceAddress.Name,
                    PhoneNumber1 = model.SourceAddress.PhoneNumber1,
                    PhoneNumber2 = model.SourceAddress.PhoneNumber2,
                    CityId = model.SourceAddress.CityId,
                    DistrictId = model.SourceAddress.DistrictId,
                    WardId = model.SourceAddress.WardId,
                    Address1 = model.SourceAddress.Address1,
                    Note = model.SourceAddress.Note,
                    Lat = model.SourceAddress.Lat,
                    Long = model.SourceAddress.Long,
                    AddressType = AddressType.Return
                };
            }
            else if (model.ReturnAddress != null)
            {
                // Tự nhập địa chỉ trả hàng
                model.ReturnAddress.AddressType = AddressType.Return;
            }

            if (model.ReturnAddress != null)
            {
                addresses.Add(model.ReturnAddress.ToEntity());
            }
            // The entity is built after the weights were converted and the fees quoted, so its
            // packages and OrderFin carry the final values.
            var order = model.ToEntity();
            order = order.UpdateCommonInt(model.UpdatedBy, model.UpdatedByUserName);
            // Mặc định đại lý thu cước = 0 (Đáy)
            order.SaleAgencyId = 0;
            // The sale agency comes from the sale user's AgencyId. An unknown user or a null
            // agency leaves it at 0.
            if (order.SaleId > 0)
            {
                var userModel = await _userService.GetByIdAsync(order.SaleId);
                order.SaleAgencyId = userModel?.AgencyId ?? 0;
            }
            order.Addresses = addresses;
            if (order.Addresses.Any())
            {
                // Each address Id is reset to 0 so it is inserted as a new row. OrderId is copied
                // from the order before the insert. CreatedTime and UpdatedTime come from two
                // separate Now calls, so they may differ slightly.
                foreach (var item in order.Addresses)
                {
                    item.Id = 0;
                    item.CreatedByUserName = order.UpdatedByUserName;
                    item.CreatedBy = order.CreatedBy;
                    item.CreatedTime = DateTimeOffset.Now;
                    item.UpdatedBy = order.UpdatedBy;
                    item.UpdatedByUserName = order.UpdatedByUserName;
                    item.UpdatedTime = DateTimeOffset.Now;
                    item.OrderId = order.Id;
                    // if Lat = Long = 0 => set null
                    if (item.Lat == 0 && item.Long == 0)
                    {
                        // Only the pair 0/0 counts as a missing position and is stored as null. A
                        // single zero coordinate is kept.
                        item.Lat = null;
                        item.Long = null;
                    }
                }
            }
            if (order.Packages != null && order.Packages.Any())
            {
                // Packages get the same treatment: Id reset to 0, creation fields stamped from the
                // order's updater, and OrderId copied.
                foreach (var item in order.Packages)
                {
                    item.Id = 0;
                    item.UpdateCreation(order.UpdatedBy, order.UpdatedByUserName);
                    item.OrderId = order.Id;
                }
            }
            // Operations start as New on both statuses, with empty strings instead of null in the
            // text fields.
            order.OrderOps = new()
            {
                Status = OrderStatus.New,
                PhysicalStatus = OrderPhysicalStatus.New,
                PickupNote = "",
                DeliveryNote = "",
                PicUserName = "",
                LastPicUserName = "",
                StatusContent = "",
                ReturnNote = ""
            };
            order.OrderTimeTrack = new();
            // The source ward's agency sets both the expected pickup agency and the current
            // agency. When the ward has no agency or no location is found, both fall back to the
            // fixed id 29. Without a source ward, neither is set.
            if (model.SourceAddress?.WardId > 0)
            {
                LocationModel? wardModelSource = await _locationService.GetById(model.SourceAddress.WardId);
                if (wardModelSource != null && wardModelSource.AgencyId > 0)
                {
                    order.OrderOps.ExpectAgencyPickupId = wardModelSource.AgencyId;
                    order.OrderOps.AgencyId = wardModelSource.AgencyId;
                }
                else
                {
                    order.OrderOps.ExpectAgencyPickupId = 29;
                    order.OrderOps.AgencyId = 29;
                }
            }
            // Destination and return wards have no fallback, so their expected agency fields keep
            // their defaults when the lookup gives no agency.
            if (model.DestAddress?.WardId > 0)
            {
                LocationModel? wardModelDest = await _locationService.GetById(model.DestAddress.WardId);
                if (wardModelDest != null && wardModelDest.AgencyId > 0)
                {
                    order.OrderOps.ExpectAgencyDeliveryId = wardModelDest.AgencyId;
                }
            }
            if (model.ReturnAddress?.WardId > 0)
            {
                LocationModel? wardModelReturn = await _locationService.GetById(model.ReturnAddress.WardId);
                if (wardModelReturn != null && wardModelReturn.AgencyId > 0)
                {
                    order.OrderOps.ExpectAgencyReturnId = wardModelReturn.AgencyId;
                }
            }

            //update time created
            order.OrderOps = order.OrderOps.UpdateCreation(order.UpdatedBy, order.UpdatedByUserName);
            // OrderOps and OrderFin are stamped with the same updater as the order itself, right
            // before the insert.
            order.OrderFin = order.OrderFin.UpdateCreation(order.UpdatedBy, order.UpdatedByUserName);

            // Tạo đơn
            var createResult = await Create(order, 0);

            // The applied promotion's usage is recorded once the order stands.
            if (createResult.Result == Result.Success && order.Id > 0 && autoPromotion is { Found: true, ProgramId: > 0 })
            {
                // Records the quoted fee and the fee after discount. For example, a fee of 30000
                // with a discount of 5000 gives 25000. The call is not wrapped in a try, so an
                // exception here propagates after the order already exists.
                await _promotionValidationService.RecordUsage(autoPromotion.ProgramId.Value, null, order.CustomerId, order.Id,
                    autoPromotion.DiscountAmount, order.OrderFin.Fee, order.OrderFin.Fee - autoPromotion.DiscountAmount, null);
            }

            // Package-level goods categories (phân hàng) take precedence over single-select order categories.
            if (createResult.Result == Result.Success && order.Id > 0)
            {
                // When the package path is taken, the order-level save is skipped.
                // SaveForOrderAsync therefore runs only when no package had a category, with the
                // model's own GoodsCategoryId and GoodsAttributes.
                var packageGoodsList = hasPackageGoodsCategory
                    ? BuildPackageGoods(model, order)
                    : null;

                if (packageGoodsList != null)
                {
                    await _orderGoodsAttributeService.SaveForPackagesAsync(
                        order.Id, packageGoodsList,
                        model.UpdatedBy, model.UpdatedByUserName, false);
                }
                else
                {
                    await _orderGoodsAttributeService.SaveForOrderAsync(
                        order.Id, model.GoodsCategoryId, model.GoodsAttributes,
                        model.UpdatedBy, model.UpdatedByUserName, false);
                }
            }

            // Returns the insert outcome only. Promotion recording and attribute saving do not
            // change it.
            return createResult;
        }

        /// <summary>
        /// The order entity is fully prepared by the public Create. This method only sets Code and
        /// persists the entity and its related records.
        /// </summary>
        private async Task<OrderResult> Create(Order order, int retry = 0)
        {
            var result = new OrderResult();
            var inserted = false;
            //generate code
            var orderCode = await GenerateCodeAsync();
            order.Code = orderCode;
            try
            {
                // The insert runs inside try; an exception before the insert succeeds re-enters
                // this method with retry + 1, so one call makes at most four attempts (retry 0..3)
                // and each attempt generates a fresh code first. After the fourth failure the
                // exception message is returned as the result message.
                var insertResult = await _orderRepository.InsertAsync(order);
                // A non-positive insert result is a plain failure with a fixed message and no
                // retry. Only exceptions lead to another attempt.
                if (insertResult > 0)
                {
                    inserted = true;
                    // Stamping, the track entry and the co-manager link happen only after a
                    // positive insert result; a failure in any of them lands in the catch and
                    // returns the exception message without inserting the order again.
                    await _franchiseLedger.StampOrderAsync(order.Id, order.CreatedBy);

                    //write log order track
                    var trackModel = new OrderTrackModel()
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = "",
                        OrderTrackType = OrderTrackType.Order,
                        TrackActionType = TrackActionType.Create,
                        UpdatedBy = order.CreatedBy,
                        UpdatedByUserName = order.CreatedByUserName,
                        ActionSource = ActionSource.BE,
                        PhoneContact = ""
                    };
                    await _orderTrackService.CreateAsync(trackModel);
                    // The creator is added as co-manager of the customer only when CreatedBy is a
                    // positive id.
                    if (order.CreatedBy > 0)
                    {
                        await _customerService.AddCoManager(order.CustomerId, order.CreatedBy, order.CreatedByUserName);
                    }
                    result.Result = Result.Success;
                }
                else
                {
                    result.Result = Result.Failed;
                    result.Message = "Hiện không thêm được đơn hàng, vui lòng thử lại sau";
                }
            }
            catch (Exception ex)
            {
                if (!inserted && retry < 3)
                {
                    result = await Create(order, retry + 1);
                }
                else
                {
                    result.Result = Result.Failed;
                    result.Message = ex.Message;
                }
            }
            return result;
        }

        /// <summary>
        /// A userId of zero or less returns an empty result without querying. A user without the
        /// exact role name "Founder" sees only orders where they are the sale or the creator.
        /// Founders see every order.
        /// </summary>
        public async Task<SmartTableResult<OrderItem>> Search(SmartTableParam param, int userId)
        {
            var result = new SmartTableResult<OrderItem>();
            var query = _orderRepository.Query();
            if (userId > 0)
            {
                var roleNames = await _userService.GetRolesAsync(userId);
                if (!roleNames.Any(r => r == "Founder"))
                {
                    query = query.Where(o => o.SaleId == userId || o.CreatedBy == userId);
                }
                result = await SearchFilteredAsync(query, param);
            }
            return result;
        }

        /// <summary>
        /// A user without a positive agency id gets an empty result. The scope comes from
        /// PredicateObject.Scope in the search parameters, and Parse receives null when there are
        /// no parameters, no Search or no predicate object.
        /// </summary>
        public async Task<SmartTableResult<OrderItem>> SearchByAgency(SmartTableParam param, int userId)
        {
            if (userId <= 0) return new SmartTableResult<OrderItem>();

            var agencyId = await _userService.GetAgencyIdByIdAsync(userId);
            if (agencyId <= 0) return new SmartTableResult<OrderItem>();

            dynamic? extra = null;
            if (param?.Search?.PredicateObject != null)
                extra = param.Search.PredicateObject;
            var scope = OrderAgencyScopeFilter.Parse(extra != null ? extra.Scope : null);

            // The scope filter receives the base order query, the agency id and the user and track
            // queries. It returns a narrowed query that SearchFilteredAsync then sorts and pages
            // like Search.
            var query = OrderAgencyScopeFilter.Apply(
                _orderRepository.Query(),
                scope,
                agencyId,
                _userRepository.QueryAll(),
                _orderTrackRepository.Query());

            return await SearchFilteredAsync(query, param);
        }

        /// <summary>
        /// A userId of zero or less returns default flags. Otherwise the role names and the agency
        /// id together decide CanView and HasRole through OrderAgencyNavPermissions.
        /// </summary>
        public async Task<OrderAgencyScopeInfo> GetAgencyScopeAsync(int userId)
        {
            var result = new OrderAgencyScopeInfo();
            if (userId <= 0)
            {
                return result;
            }

            var roleNames = await _userService.GetRolesAsync(userId);
            var agencyId = await _userService.GetAgencyIdByIdAsync(userId);

            var flags = OrderAgencyNavPermissions.Resolve(roleNames, agencyId);
            result.CanView = flags.CanView;
            result.HasRole = flags.HasRole;
            result.AgencyId = agencyId;

            if (agencyId > 0)
            {
                // The agency name is looked up only for a positive agency id, and stays null when
                // no agency row matches.
                result.AgencyName = await _agencyRepository.Query()
                    .Where(a => a.Id == agencyId)
                    .Select(a => a.Name)
                    .FirstOrDefaultAsync();
            }

            if (flags.CanView)
            {
                // Status options are loaded only for users who can view, taken from an empty list
                // filter so they do not depend on any search input.
                var filter = await PrepareOrderListFilterAsync(new OrderListFilter());
                result.StatusOptions = filter.StatusOptions;
                result.PhysicalStatusOptions = filter.PhysicalStatusOptions;
            }

            return result;
        }

    }
}
