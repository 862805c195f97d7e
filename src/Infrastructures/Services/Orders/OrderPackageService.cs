/*
 * Reads and saves the packages of an order. Both read methods load every package row for an order
 * id and map each one to a model. The attribute-aware read then fills goods attributes: per
 * package when any exist, and otherwise from order-level attributes through ApDungLoaiHangCapDon.
 * Update checks the caller's edit right and upserts the submitted packages against the order's
 * stored packages. It then removes stored packages that were not submitted, rewrites per-package
 * goods attributes, recalculates the order's financials, and writes a tracking entry holding the
 * package JSON from before and after the change.
 */
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;


namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Keeps only injected collaborators and no mutable state between calls, so each method works
    /// solely from the ids and models passed to it.
    /// </summary>
    public class OrderPackageService : IOrderPackageService
    {
        private readonly IRepository<Lada.Framework.Data.Domains.Orders.Order> _orderRepository;
        private readonly IRepository<OrderPackage> _orderPackageRepository;
        private readonly IOrderTrackService _orderTrackService;
        private readonly IOrderFinService _orderFinService;
        private readonly IOrderGoodsAttributeService _orderGoodsAttributeService;
        private readonly IOrderFinCalculationService _orderFinCalculationService;
        private readonly IOrderPermissionService _orderPermissionService;

        public OrderPackageService(
            IRepository<Lada.Framework.Data.Domains.Orders.Order> orderRepository,
            IRepository<OrderPackage> orderPackageRepository,
            IOrderTrackService orderTrackService,
            IOrderFinService orderFinService,
            IOrderFinCalculationService orderFinCalculationService,
            IOrderPermissionService orderPermissionService,
            IOrderGoodsAttributeService orderGoodsAttributeService)
        {
            _orderGoodsAttributeService = orderGoodsAttributeService;
            _orderRepository = orderRepository;
            _orderPackageRepository = orderPackageRepository;
            _orderTrackService = orderTrackService;
            _orderFinService = orderFinService;
            _orderFinCalculationService = orderFinCalculationService;
            _orderPermissionService = orderPermissionService;
        }

        /// <summary>
        /// For an orderId of zero or less, or an order with no package rows, the returned model has
        /// only OrderId set.
        /// </summary>
        public async Task<UpdateOrderPackageModel> GetByOrderId(int orderId)
        {
            var result = new UpdateOrderPackageModel
            {
                OrderId = orderId
            };

            if (orderId > 0)
            {
                var queryResult = await _orderPackageRepository.Query()
                    .Where(c => c.OrderId == orderId)
                    .ToListAsync();
                if (queryResult is not null && queryResult.Any())
                {
                    result.Packages = queryResult.Select(p => p.ToModel()).ToList();

                    // Layer 1: Lấy GoodsAttributes của riêng từng kiện
                    var selectedByPackage = await _orderGoodsAttributeService.GetSelectedByPackageAsync(orderId);
                    // The order-level fallback runs only when no package of the order has
                    // attributes of its own. If even one package has them, packages without an
                    // entry keep whatever ToModel produced and receive no order-level values.
                    if (selectedByPackage.Count > 0)
                    {
                        foreach (var pkg in result.Packages)
                        {
                            // The map is keyed by package Id, so a package is matched only by its
                            // own database id.
                            if (selectedByPackage.TryGetValue(pkg.Id, out var attrs))
                            {
                                pkg.GoodsAttributes = attrs;
                            }
                        }
                    }
                    else
                    {
                        // Layer 2: Legacy order (không có OrderPackageId) → tự động apply cấp đơn cho mọi kiện
                        await ApDungLoaiHangCapDon(orderId, result.Packages);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Order cũ trước migration: goods attribute không có OrderPackageId → apply cho mọi kiện.
        /// </summary>
        private async Task ApDungLoaiHangCapDon(int orderId, List<OrderPackageModel> packages)
        {
            // Rows with a null or non-positive OrderPackageId belong to the order as a whole, so
            // rows already tied to a package are dropped here.
            var orderLevelAttrs = (await _orderGoodsAttributeService.GetByOrderIdAsync(orderId))
                .Where(s => !s.OrderPackageId.HasValue || s.OrderPackageId.Value <= 0)
                .ToList();

            // The query is projected to the nullable category id, so a missing order yields null
            // rather than an exception.
            var categoryId = await _orderRepository.Query()
                .Where(o => o.Id == orderId)
                .Select(o => o.GoodsCategoryId)
                .FirstOrDefaultAsync();

            // With neither order-level attributes nor a positive order category there is nothing
            // to apply, and the packages are left as loaded.
            if (orderLevelAttrs.Count == 0 && (!categoryId.HasValue || categoryId.Value <= 0)) return;

            // The attribute set is built once and then assigned to each package. A null value
            // means every package keeps the attributes it was loaded with.
            var selected = orderLevelAttrs.Count > 0
                ? OrderGoodsAttributeService.BuildSelected(orderLevelAttrs)
                : null;

            foreach (var pkg in packages)
            {
                // Only a package lacking a positive category inherits the order's category. For
                // example, with order category 5, a package with null becomes 5 and a package with
                // 3 stays 3.
                if (!pkg.GoodsCategoryId.HasValue || pkg.GoodsCategoryId.Value <= 0)
                {
                    pkg.GoodsCategoryId = categoryId;
                }
                if (selected != null) pkg.GoodsAttributes = selected;
            }
        }

        /// <summary>
        /// Loads the same package rows as GetByOrderId but maps them with ToResponseItem and merges
        /// no goods attributes. For an orderId of zero or less, only OrderId is set.
        /// </summary>
        public async Task<UpdateOrderPackageWithUnitsModel> GetByOrderIdWithUnits(int orderId)
        {
            var result = new UpdateOrderPackageWithUnitsModel
            {
                OrderId = orderId
            };

            if (orderId > 0)
            {
                var queryResult = await _orderPackageRepository.Query()
                    .Where(c => c.OrderId == orderId)
                    .ToListAsync();
                if (queryResult is not null && queryResult.Any())
                {
                    result.Packages = queryResult.Select(p => p.ToResponseItem()).ToList();
                }
            }

            return result;
        }

        /// <summary>
        /// Validation runs in this order: a positive OrderId, then a non-empty package list, then
        /// the order's existence, then the caller's edit right. The first failed step with a
        /// message sets Result.Failed and that message.
        /// </summary>
        public async Task<BaseResult> Update(UpdateOrderPackageModel model)
        {
            var result = new BaseResult();

            if (model.OrderId > 0)
            {
                if (model.Packages is not null && model.Packages.Any())
                {
                    // Include loads the order's packages in the same query, so they can be matched
                    // by Id, updated in place and serialized for the history entry.
                    var order = await _orderRepository.Query()
                        .Include(o => o.Packages)
                        .FirstOrDefaultAsync(o => o.Id == model.OrderId);

                    if (order is not null && order.Id > 0)
                    {
                        // Kiểm tra quyền sửa hàng hóa
                        var canEdit = await _orderPermissionService.CanEditOrderAsync(order, model.UpdatedBy);
                        // The permission check happens before any package is touched, so a refused
                        // caller leaves packages, attributes and financials unchanged.
                        if (!canEdit)
                        {
                            result.Result = Result.Failed;
                            result.Message = "Bạn không có quyền cập nhật kiện hàng không do mình tạo / quản lý";
                            return result;
                        }
                        if (order.Packages is not null && order.Packages.Any())
                        {
                            // This list starts as every stored package id. Each id matched by a
                            // submitted package is taken out, and whatever remains after the loop
                            // is deleted.
                            var currentPackageIds = order.Packages.Select(p => p.Id).ToList();
                            var currentTime = DateTimeHelper.CurrentTime();

                            // The snapshot is serialized before any change so that DataBefore
                            // shows the stored state. Ignoring reference loops keeps serialization
                            // from failing on object cycles among the loaded entities.
                            var oldvalue = Newtonsoft.Json.JsonConvert.SerializeObject(order.Packages, new Newtonsoft.Json.JsonSerializerSettings()
                            {
                                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                            });

                            //Update or Insert package

                            // Collect goods attributes to save after packages are persisted
                            var packageGoods = new List<OrderPackageGoodsModel>();

                            foreach (var packageModel in model.Packages)
                            {
                                // A submitted package whose Id matches no stored package, for
                                // example Id 0 for a new one, goes to the insert branch.
                                var existingPackage = order.Packages.FirstOrDefault(p => p.Id == packageModel.Id);
                                if (existingPackage is not null)
                                {
                                    // Chuyển đổi từ đơn vị hiển thị sang đơn vị lưu trữ (gram cho trọng lượng, mm cho kích thước)
                                    var weightInGram = UnitConverter.ConvertWeightToGram(packageModel.Weight);
                                    var lengthInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Length);
                                    var widthInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Width);
                                    var heightInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Height);

                                    //Cập nhật dữ liệu
                                    existingPackage.Code = packageModel.Code;
                                    existingPackage.Name = packageModel.Name;
                                    existingPackage.Picture = packageModel.Picture;
                                    // The gram value is cast to int, so any fractional part is
                                    // dropped before storing. Length, width and height are stored
                                    // as returned by the converter.
                                    existingPackage.Weight = (int)weightInGram;
                                    existingPackage.Length = lengthInMillimeter;
                                    existingPackage.Width = widthInMillimeter;
                                    existingPackage.Height = heightInMillimeter;
                                    existingPackage.Quantity = packageModel.Quantity;
                                    // SubTotalWeight comes from the calculation service using the
                                    // converted weight, dimensions and quantity. Its result is
                                    // also cast to int.
                                    existingPackage.SubTotalWeight = (int)_orderFinCalculationService.CalculateChargeableWeight(weightInGram, lengthInMillimeter, widthInMillimeter, heightInMillimeter, packageModel.Quantity);
                                    existingPackage.Note = packageModel.Note;
                                    // A missing or non-positive category in the request leaves the
                                    // stored category unchanged. The insert branch, by contrast,
                                    // copies the submitted value as is.
                                    if (packageModel.GoodsCategoryId.HasValue && packageModel.GoodsCategoryId.Value > 0) existingPackage.GoodsCategoryId = packageModel.GoodsCategoryId;
                                    existingPackage.UpdatedBy = model.UpdatedBy;
                                    existingPackage.UpdatedByUserName = model.UpdatedByUserName;
                                    existingPackage.UpdatedTime = currentTime;

                                    await _orderPackageRepository.UpdateAsync(existingPackage);

                                    // The package's resulting category is used, so a kept stored
                                    // category is saved together with the newly submitted
                                    // attributes.
                                    packageGoods.Add(new OrderPackageGoodsModel
                                    {
                                        OrderPackageId = existingPackage.Id,
                                        GoodsCategoryId = existingPackage.GoodsCategoryId,
                                        GoodsAttributes = packageModel.GoodsAttributes
                                    });
                                    // Only stored ids leave the delete list. An Id submitted twice
                                    // updates the same entity twice with the last values winning,
                                    // and is removed from the list once.
                                    currentPackageIds.Remove(existingPackage.Id);
                                }
                                else
                                {
                                    // Chuyển đổi từ đơn vị hiển thị sang đơn vị lưu trữ (gram cho trọng lượng, mm cho kích thước)
                                    var weightInGram = UnitConverter.ConvertWeightToGram(packageModel.Weight);
                                    var lengthInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Length);
                                    var widthInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Width);
                                    var heightInMillimeter = UnitConverter.ConvertDimensionToMillimeter(packageModel.Height);

                                    var newPackage = new OrderPackage
                                    {
                                        Code = packageModel.Code,
                                        Name = packageModel.Name,
                                        Picture = packageModel.Picture,
                                        Weight = (int)weightInGram,
                                        Length = lengthInMillimeter,
                                        Width = widthInMillimeter,
                                        Height = heightInMillimeter,
                                        Quantity = packageModel.Quantity,
                                        SubTotalWeight = (int)_orderFinCalculationService.CalculateChargeableWeight(weightInGram, lengthInMillimeter, widthInMillimeter, heightInMillimeter, packageModel.Quantity),
                                        Note = packageModel.Note,
                                        GoodsCategoryId = packageModel.GoodsCategoryId,
                                        OrderId = model.OrderId,

                                        CreatedBy = model.UpdatedBy,
                                        CreatedByUserName = model.UpdatedByUserName,
                                        UpdatedBy = model.UpdatedBy,
                                        UpdatedByUserName = model.UpdatedByUserName,
                                        CreatedTime = currentTime,
                                        UpdatedTime = currentTime,
                                    };

                                    // A new package gets its creator and updater fields, and both
                                    // timestamps, from the same request user and time.
                                    await _orderPackageRepository.InsertAsync(newPackage);

                                    packageGoods.Add(new OrderPackageGoodsModel
                                    {
                                        OrderPackageId = newPackage.Id,
                                        GoodsCategoryId = newPackage.GoodsCategoryId,
                                        GoodsAttributes = packageModel.GoodsAttributes
                                    });
                                }
                            }

                            //Delete removed packages
                            foreach (var packageId in currentPackageIds)
                            {
                                // A looked-up package is null only if its id is no longer in the
                                // loaded collection. In that case nothing is removed for that id.
                                var packageToRemove = order.Packages.FirstOrDefault(p => p.Id == packageId);
                                if (packageToRemove is not null)
                                {
                                    await _orderPackageRepository.RemoveAsync(packageToRemove);
                                }
                            }

                            // Save goods attributes (per-package for all packages including new ones)
                            if (model.Packages.Any(p => p.GoodsCategoryId is not null && p.GoodsCategoryId > 0))
                            {
                                // Runs only when at least one submitted package has a positive
                                // category. It then receives an entry for every submitted package,
                                // not only those with a category, and is called with
                                // removeExisting set.
                                await _orderGoodsAttributeService.SaveForPackagesAsync(
                                    model.OrderId,
                                    packageGoods,
                                    model.UpdatedBy,
                                    model.UpdatedByUserName,
                                    removeExisting: true);
                            }

                            //Update Order Fin
                            await _orderFinService.UpdateOrderFinAsync(model.OrderId, model.UpdatedBy, model.UpdatedByUserName);

                            //Thêm lịch sử hoạt động
                            var newvalue = Newtonsoft.Json.JsonConvert.SerializeObject(order.Packages, new Newtonsoft.Json.JsonSerializerSettings()
                            {
                                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore
                            });

                            // DataBefore holds the snapshot taken before any change. DataAfter is
                            // the same collection serialized after the updates, inserts and
                            // removals were sent to the repository and the financials were
                            // recalculated.
                            var trackModel = new Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.OrderTrackModel()
                            {
                                OrderId = order.Id,
                                OrderCode = order.Code,
                                Name = "Cập nhật trọng lượng",
                                OrderTrackType = OrderTrackType.BusinessProcess,
                                TrackActionType = TrackActionType.Weight,
                                UpdatedBy = model.UpdatedBy,
                                UpdatedByUserName = model.UpdatedByUserName,
                                ActionSource = ActionSource.Web,
                                PhoneContact = "",
                                DataBefore = oldvalue,
                                DataAfter = newvalue
                            };
                            // The history entry is written last, after packages, goods attributes
                            // and financials have been saved.
                            await _orderTrackService.CreateAsync(trackModel);
                        }
                    }
                }
                else
                {
                    // Reached when the package list is null or empty, so an update can never clear
                    // all of an order's packages.
                    result.Result = Result.Failed;
                    result.Message = "Thông tin hàng hóa không để trống";
                }
            }
            else
            {
                // A non-positive OrderId fails before any query is made.
                result.Result = Result.Failed;
                result.Message = "Thông tin đơn hàng không hợp lệ";
            }
            return result;
        }
    }
}
