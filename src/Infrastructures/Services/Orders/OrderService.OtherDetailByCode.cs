/*
 * Builds one order's detail view from the order's code, and gathers the media attached to that
 * order or to its tracks. GetOrderDetailByCodeAsync loads the order and attaches its packages. It
 * runs the order through the shared detail formatter and adds the origin full address, then copies
 * selected fields into a new units model. That model is then filled with a masked mobile number,
 * category names, agencies, route id, media, the price-change flag and attributes. The order
 * entity is mapped back from the new model before its address coordinates are copied onward, and
 * media or attribute failures are turned into empty lists.
 */
#region using

using System.Collections.Immutable;
using System.Linq.Expressions;
using System.Transactions;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using OfficeOpenXml;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    public partial class OrderService : IOrderService
    {
        /// <summary>
        /// Selects media linked to the order directly, or linked to any track of the order: the
        /// subquery matches a media row when its OrderTrackId is the Id of a track with this
        /// OrderId. Rows are sorted by DisplayOrder, and rows with the same DisplayOrder are sorted
        /// by creation time.
        /// </summary>
        private async Task<List<MediaItem>> GetOrderMediasAsync(int orderId)
        {
            // Any exception, whether from the query or from URL resolution, drops every item
            // already built and returns an empty list. A caller therefore sees the same result for
            // a failure as for an order without media.
            try
            {
                var medias = await _mediaRepository.Query()
                    .Where(m => m.OrderId == orderId ||
                               _orderTrackRepository.Query()
                                   .Any(ot => ot.OrderId == orderId && ot.Id == m.OrderTrackId))
                    .OrderBy(m => m.DisplayOrder)
                    .ThenBy(m => m.CreatedTime)
                    .ToListAsync();

                var mediaItems = new List<MediaItem>();
                // Each URL is resolved by awaiting inside the loop, one media row at a time. The
                // items keep the query's sort order, and each item costs one call to the media
                // service.
                foreach (var media in medias)
                {
                    // A null alt text or caption becomes an empty string, so these two fields are
                    // never null in the result.
                    mediaItems.Add(new MediaItem
                    {
                        Id = media.Id,
                        Url = await _unifiedMediaService.GetUrlBySystemPathAsync(media.SystemPath),
                        AltText = media.AltText ?? "",
                        Caption = media.Caption ?? "",
                        DisplayOrder = media.DisplayOrder,
                        OrderId = media.OrderId,
                        OrderTrackId = media.OrderTrackId,
                        OrderPackageId = media.OrderPackageId
                    });
                }

                return mediaItems;
            }
            catch (Exception)
            {
                return new List<MediaItem>();
            }
        }

        public async Task<OrderDetailWithUnitsModel?> GetOrderDetailByCodeAsync(
            string code,
            CurrentUser currentUser)
        {
            // Matches on Code alone with no ordering. If codes repeat, whichever matching row the
            // database returns first is used.
            var orderToCheck = await _orderRepository.Query()
                .Where(o => o.Code == code)
                .FirstOrDefaultAsync();

            // An unknown code returns null rather than throwing, so callers can tell "not found"
            // apart from an error.
            if (orderToCheck == null)
                return null;

            // Load OrderPackages with units manually since the relationship isn't mapped in EF config
            var orderPackages = await _orderPackageRepository.Query()
                .Where(op => op.OrderId == orderToCheck.Id)
                .OrderByDescending(op => op.IsMainPackage)
                .ThenBy(op => op.SortOrder)
                .ToListAsync();

            // The packages are sorted with the main package first, because a descending sort on a
            // bool puts true first, and the rest follow by SortOrder. They are attached before the
            // formatter call, so the formatter receives the order together with its packages.
            orderToCheck.OrderPackages = orderPackages;

            // Get detail with format for frontend
            var orderDetailResults = await _order.GetOrderDetailWithListAsync(
                new List<Order> { orderToCheck },
                context: default,
                null);

            // The "as" cast gives null if the formatter returns nothing or returns a model of
            // another type. In both cases the method returns null, the same as for an unknown
            // code.
            var orderResult = orderDetailResults.FirstOrDefault() as OrderDetailModel;
            if (orderResult == null)
                return null;

            // Debug: log trước khi add FromCategoryFullAddress
            Console.WriteLine($"[DEBUG] Order {orderResult.Code} - Before adding FromCategoryFullAddress:");
            Console.WriteLine($"[DEBUG]   CategoryFromId: {orderResult.CategoryFromId}");
            Console.WriteLine($"[DEBUG]   StatusId: {orderResult.StatusId}");
            Console.WriteLine($"[DEBUG]   DeliveryMethod: {orderResult.DeliveryMethod}");

            // Add FromCategoryFullAddress để khớp với Quote response format
            var orderWithAddress = AddFromCategoryFullAddressToOrderResults(
                new List<OrderDetailModel> { orderResult }).FirstOrDefault() as OrderDetailModel;

            // Debug: log sau khi add FromCategoryFullAddress
            Console.WriteLine($"[DEBUG] Order {orderResult.Code} - After TransformToModelList (original model):");
            Console.WriteLine($"[DEBUG]   CategoryFromId: {orderResult.CategoryFromId}");
            Console.WriteLine($"[DEBUG]   StatusId: {orderResult.StatusId}");
            Console.WriteLine($"[DEBUG]   DeliveryMethod: {orderResult.DeliveryMethod}");
            Console.WriteLine($"[DEBUG] Order {orderWithAddress.Code} - After AddFromCategoryFullAddressToOrderResults (final model):");
            Console.WriteLine($"[DEBUG]   CategoryFromId: {orderWithAddress.CategoryFromId}");
            Console.WriteLine($"[DEBUG]   StatusId: {orderWithAddress.StatusId}");
            Console.WriteLine($"[DEBUG]   DeliveryMethod: {orderWithAddress.DeliveryMethod}");

            // The master track is the one OrderTrackLast picks. It may be null, so only its
            // nullable Id goes to the admin-calculation check, and its StationCodes are read with
            // "?.".
            var masterTrack = orderToCheck.OrderTrackLast();

            // Soldevel does not need station/warehouse information for order detail.
            // Skip loading station codes to keep the endpoint focused and lightweight.

            // Business logic: Check if phone number needs to be masked
            // Check cash on delivery status
            var checkCashOnDeliveryTask = CheckEnableCashOnDeliveryAsync(orderToCheck.Id);

            // Check admin calculation status
            var checkAdminCalcualteTask = CheckAdminCalculateAsync(masterTrack?.Id);

            // Both checks are started before either is awaited, so they run at the same time. The
            // later awaits only read results that are already complete.
            await Task.WhenAll(checkCashOnDeliveryTask, checkAdminCalcualteTask);

            // Get categoryFrom and categoryTo fullname and coordinates
            var orderDetailWithUnits = new OrderDetailWithUnitsModel
            {
                // Copy all properties from orderWithAddress (đã có FromCategoryFullAddress)
                Id = orderWithAddress.Id,
                Ids = orderWithAddress.Ids,
                Code = orderWithAddress.Code,
                Email = orderWithAddress.Email,
                CustomerId = orderWithAddress.CustomerId,
                CustomerCode = orderWithAddress.CustomerCode,
                CreatedByStaffId = orderWithAddress.CreatedByStaffId,
                CategoryFromId = orderWithAddress.CategoryFromId,
                CategoryToId = orderWithAddress.CategoryToId,
                RouterId = orderWithAddress.RouterId,
                SenderInformation = orderWithAddress.SenderInformation,
                ReceiveType = orderWithAddress.ReceiveType,
                StatusId = orderWithAddress.StatusId,
                StatusName = orderWithAddress.StatusName,
                CreatedDate = orderWithAddress.CreatedDate,
                CreatedTime = orderWithAddress.CreatedTime,
                QuantityPackage = orderWithAddress.QuantityPackage,
                PriceDeliveryVND = orderWithAddress.PriceDeliveryVND,
                PriceDeliverySupportVND = orderWithAddress.PriceDeliverySupportVND,
                TotalTransportFeeVND = orderWithAddress.TotalTransportFeeVND,
                TotalServiceFeeVND = orderWithAddress.TotalServiceFeeVND,
                TotalShopFeeVND = orderWithAddress.TotalShopFeeVND,
                FromCategoryFullAddress = orderWithAddress.FromCategoryFullAddress // ✅ Thêm FromCategoryFullAddress
            };

            // Mask mobile if the setting doesn't allow
            string mobileUser = orderToCheck.MobileUser;
            // The full number is kept only for domain admins, or when the order's own
            // AdminCalculate flag is true; a null flag counts as false. This test uses the
            // entity's flag, not the result of CheckAdminCalculateAsync.
            if (!currentUser.CurrentDomain.IsDomainAdmin && !(orderToCheck.AdminCalculate ?? false))
            {
                mobileUser = OrderHelper.GetHiddenMobileNumber(orderToCheck.MobileUser);
            }

            // Now get additional information for the specific format (using units)
            var fromToCategory = GetCategoryFromAndTo(orderDetailWithUnits.CategoryFromId, orderDetailWithUnits.CategoryToId);
            // This lookup uses CreatedByStaffId from the new model, which the copy above sets.
            var orderAgency = FindOrderAgency(orderDetailWithUnits.CreatedByStaffId);

            // Await all asynchronous operations
            var categoriesFullAddress = await _categoryService.GetFullAddressCategoriesWithUnionByCategoryIds(
                new List<int?> { orderDetailWithUnits.CategoryFromId });
            var forwarderLocation = await _categoryService.GetCategoryLocationForOrder(orderToCheck);
            // The from/to lookup and the agency lookup were started as tasks earlier. They overlap
            // with the two category-service calls, and are awaited only here.
            var fromToCategoryData = await fromToCategory;
            var orderAgencyData = await orderAgency;

            // Update with formatted frontend data (static fields only)
            orderDetailWithUnits.StationCodes = masterTrack?.StationCodes;  // Still needed for print barcode feature
            orderDetailWithUnits.MobileUserMasked = mobileUser;
            orderDetailWithUnits.EnableCashOnDelivery = await checkCashOnDeliveryTask;
            orderDetailWithUnits.AdminCalculate = await checkAdminCalcualteTask;

            // Both names come from the from/to lookup started from the copied CategoryFromId and
            // CategoryToId.
            orderDetailWithUnits.FromCategoryFullName = fromToCategoryData.FromCategoryFullName;
            orderDetailWithUnits.ToCategoryFullName = fromToCategoryData.ToCategoryFullName;

            // NOTE: Dynamic fields (TransportationNames, TrackStatusCodes) are now loaded via separate API:
            // GET /api/orders/{id}/details

            orderDetailWithUnits.Customer = _customerService.TransformToModel(
                _currentMonad.Customer(orderToCheck.CustomerId),
                currentUser);

            // Takes the district code of the first entry the full-address lookup returns. A null
            // district code becomes "00" and feeds the route id below.
            var categoryCode = categoriesFullAddress.First().Value.DistrictCode ?? "00";

            // If no forwarder location is found, the location is latitude 0, longitude 0 and an
            // empty address, never null.
            orderDetailWithUnits.CategoryFromFullLocation = new Infrastructures.DTO.Items.Categories.FormatedLocationItem()
            {
                Latitude = forwarderLocation?.Latitude ?? 0,
                Longitude = forwarderLocation?.Longitude ?? 0,
                FullAddress = forwarderLocation?.FullAddress ?? ""
            };

            // The route id is built as from id, to id and district code, with each id padded to
            // five digits and a null id printed as 00000. For example, from 12, to 345 and code
            // "07" give "00012_00345_07". An id longer than five digits prints in full.
            orderDetailWithUnits.RouteId = $"{(orderDetailWithUnits.CategoryFromId ?? 0).ToString("00000")}_{(orderDetailWithUnits.CategoryToId ?? 0).ToString("00000")}_{categoryCode}";

            // Missing agency data gives an empty agency list and a null agency name.
            orderDetailWithUnits.Agencies = orderAgencyData?.Agencies ?? new List<Infrastructures.DTO.Items.Agencies.AgencyItem>();
            orderDetailWithUnits.AgencyName = orderAgencyData?.AgencyName;

            // First update original order with basic data to ensure orderWithAddress has correct values
            _autoMapper.Map(
                orderDetailWithUnits,
                orderToCheck,
                opt => opt.Items[AutoMapperExtension.CURRENT_USER] = currentUser);

            // Then update orderWithAddress.FromCategoryFullAddress from fresh orderToCheck
            if (orderWithAddress.FromCategoryFullAddress != null && orderToCheck.FromCategoryFullAddress != null)
            {
                // This runs after the entity has been mapped from the units model, and only when
                // both addresses exist. The units model was given the same address object as
                // orderWithAddress during the copy, so these four writes also show up in the
                // returned model.
                orderWithAddress.FromCategoryFullAddress.Latitude = orderToCheck.FromCategoryFullAddress.Latitude;
                orderWithAddress.FromCategoryFullAddress.Longitude = orderToCheck.FromCategoryFullAddress.Longitude;
                orderWithAddress.FromCategoryFullAddress.DistrictCode = orderToCheck.FromCategoryFullAddress.DistrictCode;
                orderWithAddress.FromCategoryFullAddress.DistinctId = orderToCheck.FromCategoryFullAddress.DistinctId;
            }

            // Get gallery medias using new media service
            var galleryMedias = await GetOrderMediasAsync(orderToCheck.Id);
            // GetOrderMediasAsync returns an empty list on any failure, so GalleryMedias is never
            // null here.
            orderDetailWithUnits.GalleryMedias = galleryMedias;

            // Impact on price change
            orderDetailWithUnits.ImpactOnPriceChange = await _orderWarningService.IsOrderAffectedByOngoingWarning(orderToCheck.Id);

            // Debug: Check if CategoryFromId is actually set
            Console.WriteLine($"[DEBUG] OrderService.GetOrderDetailByCodeAsync - Final CategoryFromId: {orderDetailWithUnits.CategoryFromId}");

            // Get attributes for this order
            try
            {
                // Every attribute is marked as applied and selected, because all of them are read
                // by this order's id.
                var attributes = await _goodsAttributeService.GetGoodsAttributesByOrderIdAsync(orderToCheck.Id);
                orderDetailWithUnits.Attributes = attributes.Select(a => new OrderGoodsAttributeItem
                {
                    Id = a.Id,
                    Name = a.Name,
                    Code = a.Code,
                    Description = a.Description,
                    DisplayOrder = a.DisplayOrder,
                    GroupName = a.GroupName,
                    IsAppliedToOrder = true,
                    Selected = true
                }).ToList();
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and the attributes become an empty list, so the
                // rest of the detail is still returned.
                Console.WriteLine($"[ERROR] Failed to load attributes for order {orderToCheck.Id}: {ex.Message}");
                orderDetailWithUnits.Attributes = new List<OrderGoodsAttributeItem>();
            }

            // Debug: Check final value
            Console.WriteLine($"[DEBUG] OrderService.GetOrderDetailByCodeAsync - Final FromCategoryFullAddress: {orderDetailWithUnits.FromCategoryFullAddress != null}");
            if (orderDetailWithUnits.FromCategoryFullAddress != null)
            {
                Console.WriteLine($"[DEBUG] OrderService.GetOrderDetailByCodeAsync - FullAddress: {orderDetailWithUnits.FromCategoryFullAddress.FullAddress}");
            }

            // The result is the new units model, not the formatter's model. Fields not copied or
            // set above keep their defaults.
            return orderDetailWithUnits;
        }
    }
}
