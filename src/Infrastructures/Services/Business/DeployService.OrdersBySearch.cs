/*
 * Builds and runs a filtered, paged order listing for deployment from a loosely typed JSON search
 * object, then adds display data to each returned order item. GetDeployOrders first narrows the
 * order repository query with required filters (order statuses, physical statuses, address type
 * and location) and then with optional agency filters. If any required filter is missing or empty,
 * the query is never run and an empty result comes back. Otherwise the query is sorted newest
 * first, paged through the smart table helper and mapped to items. The page is then enriched in
 * batches: PopulateExpectAgencyNames, full ward or district addresses with a route name, sale user
 * names, and media items with resolved URLs. Each batch is looked up once for the whole page and
 * matched to items in memory.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Lada.Framework.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Filters.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

public partial class DeployService : IDeployService
{
    /// <summary>
    /// Returns a page of order items. A null param, a null predicate object or any failed required
    /// filter returns the empty result created at the start, without querying.
    /// </summary>
    public async Task<SmartTableResult<OrderItem>> GetDeployOrders(SmartTableParam? param)
    {
        // Stays empty unless every required filter is present, so an incomplete search gets an
        // empty page.
        var response = new SmartTableResult<OrderItem>();
        // Each filter below adds another Where to this query, so all filters combine with AND.
        // Nothing reaches the database until the paged call after the validity check.
        var query = _orderRepository.Query();
        // Cleared by any absent or empty required filter; the optional agency filters never change
        // it.
        bool validQuery = true;

        if (param != null)
        {
            if (param.Search?.PredicateObject != null)
            {
                // The predicate object is read as dynamic JSON, so a missing property reads as
                // null and each present one is cast to the type its filter expects; a value of
                // another shape fails at the cast.
                dynamic search = param.Search.PredicateObject;

                // Required filter: null here or an empty array below marks the search invalid.
                if (search.OrderStatus != null)
                {
                    var orderStatusArray = (JArray)search.OrderStatus;
                    if (orderStatusArray.Any())
                    {
                        // Array values are converted to the enum, so for example [1, 2] keeps
                        // orders whose OrderOps.Status is either of those values.
                        var orderStatusIds = orderStatusArray.ToObject<List<OrderStatus>>();
                        query = query.Where(x => orderStatusIds.Contains(x.OrderOps.Status));
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
                else
                {
                    validQuery = false;
                }

                // Same rule as the status filter, applied to the physical status.
                if (search.OrderPhysicalStatuses != null)
                {
                    var orderPhysicalStatusArray = (JArray)search.OrderPhysicalStatuses;
                    if (orderPhysicalStatusArray.Any())
                    {
                        var orderPhysicalStatusIds = orderPhysicalStatusArray
                            .ToObject<List<OrderPhysicalStatus>>();
                            query = query.Where(x => orderPhysicalStatusIds.Contains(x.OrderOps.PhysicalStatus));
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
                else
                {
                    validQuery = false;
                }

                // AddressType and LocationId are both required. A LocationId of zero or less keeps
                // the address type test but drops the location test.
                if (search.AddressType != null)
                {
                    AddressType addressType = (AddressType)search.AddressType;

                    // An absent DeployType counts as 0, which only matters if 0 equals the
                    // AdvanceDelivery value.
                    int deployType = search.DeployType != null ? (int)search.DeployType : 0;

                    if (search.LocationId != null)
                    {
                        int locationId = (int)search.LocationId;

                        // A positive id is compared with city, district and ward alike, so one
                        // value filters at whichever level it belongs to; for example, 5 matches
                        // an address with CityId 5 or WardId 5.
                        if (locationId > 0)
                        {
                            // For advance delivery the requested AddressType is ignored and the
                            // address follows the order direction: return orders use the
                            // ReturnPickup address, all others the Ship address.
                            if (deployType == (int)DeployType.AdvanceDelivery)
                            {
                                query = query.Where(x => x.Addresses != null &&
                                    x.Addresses.Any(a => (x.OrderOps.OrderDirection != OrderDirection.Return
                                                ? a.AddressType == AddressType.Ship
                                                : a.AddressType == AddressType.ReturnPickup)
                                        && (a.CityId == locationId ||
                                                    a.DistrictId == locationId ||
                                                    a.WardId == locationId)));
                            }
                            else
                            {
                                // Other deploy types test the AddressType given in the search.
                                query = query.Where(x => x.Addresses != null &&
                                    x.Addresses.Any(a => a.AddressType == addressType &&
                                                    (a.CityId == locationId ||
                                                    a.DistrictId == locationId ||
                                                    a.WardId == locationId)));
                            }
                        }
                        else
                        {
                            if (deployType == (int)DeployType.AdvanceDelivery)
                            {
                                query = query.Where(x => x.Addresses != null &&
                                    x.Addresses.Any(a =>
                                                x.OrderOps.OrderDirection != OrderDirection.Return
                                                    ? a.AddressType == AddressType.Ship
                                                    : a.AddressType == AddressType.ReturnPickup));
                            }
                            else
                            {
                                query = query.Where(x => x.Addresses != null &&
                                    x.Addresses.Any(a => a.AddressType == addressType));
                            }
                        }
                    }
                    else
                    {
                        validQuery = false;
                    }
                }
                else
                {
                    validQuery = false;
                }

                // Optional filter: null or an empty array leaves the query unchanged, as with
                // every agency filter after it.
                if (search.PickupAgencyIds != null)
                {
                    var pickupAgencyArr = (JArray)search.PickupAgencyIds;

                    if (pickupAgencyArr.Any())
                    {
                        var pickupAgencyIds = pickupAgencyArr.ToObject<List<int>>();
                        // Runs a separate query first to collect the level 3 location ids owned by
                        // the chosen agencies, so the main query can compare pickup ward ids
                        // against a plain list.
                        var agencyWardIds = await _locationRepository.Query()
                            .Where(l => pickupAgencyIds.Contains(l.AgencyId) && l.Level == 3)
                            .Select(l => l.Id)
                            .ToListAsync();

                        // An order passes if its expected pickup agency is one of those chosen, or
                        // if it has a Pickup address in a ward belonging to one of them.
                        query = query.Where(x => pickupAgencyIds.Contains(x.OrderOps.ExpectAgencyPickupId) ||
                                                 (x.Addresses != null &&
                                                  x.Addresses.Any(a => a.AddressType == AddressType.Pickup
                                                                       && agencyWardIds.Contains(a.WardId))));
                    }
                }

                // Keeps orders whose OrderOps.AgencyId is in the given list.
                if (search.CurrentAgencyIds != null)
                {
                    var currentAgencyArr = (JArray)search.CurrentAgencyIds;

                    if (currentAgencyArr.Any())
                    {
                        var currentAgencyIds = currentAgencyArr.ToObject<List<int>>();
                        query = query.Where(x => currentAgencyIds.Contains(x.OrderOps.AgencyId));
                    }
                }

                if (search.ExcludeDeliveryAgencyIds != null)
                {
                    var excludeDeliveryAgencyArr = (JArray)search.ExcludeDeliveryAgencyIds;

                    if (excludeDeliveryAgencyArr.Any())
                    {
                        var excludeAgencyIds = excludeDeliveryAgencyArr.ToObject<List<int>>();
                        // Which agency is checked depends on direction: return orders are excluded
                        // by their expected return agency, other orders by their expected delivery
                        // agency.
                        query = query.Where(x => x.OrderOps.OrderDirection == OrderDirection.Return
                                                    ? !excludeAgencyIds.Contains(x.OrderOps.ExpectAgencyReturnId)
                                                    : !excludeAgencyIds.Contains(x.OrderOps.ExpectAgencyDeliveryId));
                    }
                }

                if (search.ExpectReturnAgencyIds != null)
                {
                    var expectReturnAgencyArr = (JArray)search.ExpectReturnAgencyIds;

                    if (expectReturnAgencyArr.Any())
                    {
                        var returnAgencyIds = expectReturnAgencyArr.ToObject<List<int>>();
                        query = query.Where(x => returnAgencyIds.Contains(x.OrderOps.ExpectAgencyReturnId));
                    }
                }

                if (search.ExpectDeliveryAgencyIds != null)
                {
                    var expectDeliveryArr = (JArray)search.ExpectDeliveryAgencyIds;

                    if (expectDeliveryArr.Any())
                    {
                        var deliveryAgencyIds = expectDeliveryArr.ToObject<List<int>>();
                        query = query.Where(x => deliveryAgencyIds.Contains(x.OrderOps.ExpectAgencyDeliveryId));
                    }
                }
            }
            else
            {
                validQuery = false;
            }

            // Any sort the caller supplied is replaced here, so the list is always ordered by
            // creation time, newest first.
            if (validQuery)
            {
                // Default to sort by newest first
                param.Sort = new Sort
                {
                    Predicate = nameof(Order.CreatedTime), // Sắp xếp theo thời gian tạo
                    Reverse = true // Giảm dần (mới nhất trước)
                };

                // Loads OrderFin, OrderOps, Addresses and Packages with each order. Paging then
                // follows param, and each entity is mapped through ToItem.
                response = await query
                .Include(o => o.OrderFin)
                .Include(o => o.OrderOps)
                .Include(o => o.Addresses)
                .Include(o => o.Packages)
                .ToSmartTableResultAsync(param, x => x.ToItem());

                // Populate expect agency names
                if (response.Items.Any())
                {
                    // Receives a new list that holds the same item objects as response.Items.
                    await PopulateExpectAgencyNames(response.Items.ToList());

                    // Flattens every address on the page, so the ward lookup below takes a single
                    // call rather than one per order.
                    var addresses = response.Items.SelectMany(i => i.Addresses).ToList();

                    // Lấy danh sách ID các phường/xã
                    var wardIds = addresses.Where(a => a.WardId > 0)
                        .Select(a => a.WardId).Distinct().ToList();

                    // Lấy thông tin địa chỉ đầy đủ cho các phường/xã
                    var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);

                    // Lấy danh sách ID các quận/huyện (cho các địa chỉ không có wardId)
                    var districtIds = addresses.Where(a => a.WardId == 0 && a.DistrictId > 0)
                        .Select(a => a.DistrictId).Distinct().ToList();

                    // The district lookup covers only addresses with no ward and is skipped when
                    // there are none. The empty list means the district matching below finds
                    // nothing.
                    List<FullAddressItem> fullDistrictAddresses;

                    if (districtIds.Any())
                    {
                        // Lấy thông tin địa chỉ đầy đủ cho các quận/huyện
                        fullDistrictAddresses = await _locationService
                            .GetFullAddress(districtIds, 2);
                    }
                    else
                    {
                        fullDistrictAddresses = new List<FullAddressItem>();
                    }

                    // Lấy danh sách sale id
                    var saleUserIds = response.Items.Select(i => i.SaleId).ToList();

                    // Stays empty when no sale ids were gathered, so no user name is set. The id
                    // list holds zero and repeated ids exactly as they come from the items.
                    List<StaffItem> saleItems = new();

                    if (saleUserIds != null && saleUserIds.Any())
                    {
                        saleItems = await _userService.GetByListIdAsync(saleUserIds);
                    }
                    
                    var orderIds = response.Items.Select(o => o.Id).ToList();
                    // One query loads media for the whole page, ordered by order id, display
                    // order, then creation time. The per-order filter below keeps that order, so
                    // each order's media follow DisplayOrder, with creation time breaking ties.
                    var mediaList = await _mediaRepository.Query()
                        .Where(m => orderIds.Contains(m.OrderId))
                        .OrderBy(m => m.OrderId)
                        .ThenBy(m => m.DisplayOrder)
                        .ThenBy(m => m.CreatedTime)
                        .ToListAsync();

                    foreach (var order in response.Items)
                    {
                        // Orders with no sale id, or whose id matches no returned user, keep
                        // SaleUserName as it was.
                        if (order.SaleId > 0)
                        {
                            var saleItem = saleItems
                                .FirstOrDefault(s => s.Id == order.SaleId);

                            if (saleItem != null && saleItem.Id > 0)
                            {
                                order.SaleUserName = saleItem.UserName;
                            }
                        }

                        // One more than the number of resolved addresses so far. Only an address
                        // whose location resolves advances it, so an unresolved first address does
                        // not take the first route slot.
                        var count = 1;

                        foreach (var address in order.Addresses)
                        {
                            if (address.WardId > 0)
                            {
                                var fullAddress = fullAddresses
                                    .FirstOrDefault(f => f.Id == address.WardId);

                                if (fullAddress != null && fullAddress.Id > 0)
                                {
                                    address.FullAddress = $"{address.Address1}, " +
                                                          $"{fullAddress.FullAddress}";

                                    // The first resolved name is appended to RouteName and later
                                    // ones are joined with " - ". For example, addresses resolved
                                    // to cities A then B give "A - B" when RouteName starts null
                                    // or empty.
                                    if (count == 1)
                                    {
                                        order.RouteName += fullAddress.CityName;
                                    }
                                    else
                                    {
                                        order.RouteName = $"{order.RouteName} - {fullAddress.CityName}";
                                    }

                                    count++;
                                }
                            }
                            else
                            {
                                // A ward takes precedence; only an address without a ward falls
                                // back to the district lookup.
                                if (address.DistrictId > 0)
                                {
                                    var fullAddress = fullDistrictAddresses
                                        .FirstOrDefault(f => f.Id == address.DistrictId);

                                    if (fullAddress != null && fullAddress.Id > 0)
                                    {
                                        address.FullAddress = $"{address.Address1}, " +
                                                              $"{fullAddress.FullAddress}";

                                        // The route part is the last comma-separated segment of
                                        // the district full address, trimmed. For example, "P, Q"
                                        // gives "Q", and a value with no comma is used whole.
                                        var addressParts = fullAddress.FullAddress.Split(',');
                                        var districtName = addressParts.Length > 1
                                            ? addressParts.Last().Trim()
                                            : fullAddress.FullAddress;

                                        if (count == 1)
                                        {
                                            order.RouteName += districtName;
                                        }
                                        else
                                        {
                                            order.RouteName = $"{order.RouteName} - {districtName}";
                                        }

                                        count++;
                                    }
                                }
                            }
                        }

                        // Lấy danh sách media cho đơn hàng này
                        var orderMediaList = mediaList.Where(m => m.OrderId == order.Id).ToList();

                        // Chuyển đổi danh sách media thành MediaItem
                        order.MediaItems = new List<MediaItem>();

                        // Each media URL is awaited one at a time, so the number of URL lookups
                        // grows with the media count of the page.
                        foreach (var media in orderMediaList)
                        {
                            // Null alt text and caption become empty strings; the ids and display
                            // order are copied across unchanged.
                            var mediaItem = new MediaItem
                            {
                                Id = media.Id,
                                Url = await _unifiedMediaService.GetUrlBySystemPathAsync(media.SystemPath),
                                AltText = media.AltText ?? string.Empty,
                                Caption = media.Caption ?? string.Empty,
                                DisplayOrder = media.DisplayOrder,
                                OrderId = media.OrderId,
                                OrderTrackId = media.OrderTrackId,
                                OrderPackageId = media.OrderPackageId
                            };

                            order.MediaItems.Add(mediaItem);
                        }
                    }
                }
            }
        }

        // Either the empty result from the start or the enriched page.
        return response;
    }
}
