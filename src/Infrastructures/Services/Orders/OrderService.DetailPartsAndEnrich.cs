/*
 * Builds read-only views of orders and fills order list items with related data. The two
 * general-detail methods load one order without change tracking, together with its OrderOps and
 * Customer, and map it to a flat model with defaults. The media method merges media attached to
 * the order with media attached to its tracks. EnrichOrderItemsAsync first collects IDs across all
 * items and runs each lookup once: wards, coordinates, sale users, agencies through Dapper SQL,
 * and goods attributes. It then edits each item in place. Media and agency lookups swallow
 * exceptions, so a failure gives empty or missing values instead of an error.
 */
using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

/// <summary>
/// Core Order Management Service Implementation
/// </summary>
public partial class OrderService : IOrderService
{
    #region Partial Order Detail Methods

    /// <summary>
    /// Returns null when no order has this id. When OrderOps or Customer is missing, each field
    /// falls back: strings to "", PicId to 0, Status to Mới, PhysicalStatus to WaitingToPickup and
    /// OrderDirection to Túi. RouteName is always "" here; only EnrichOrderItemsAsync computes a
    /// route.
    /// </summary>
    public async Task<OrderDetailGeneralModel?> GetOrderDetailGeneral(int orderId)
    {
        var order = await _orderRepository.Query()
            .AsNoTracking()
            .Include(x => x.OrderOps)
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Id == orderId);

        if (order == null) return null;

        return new OrderDetailGeneralModel
        {
            Code = order.Code ?? "",
            Status = order.OrderOps?.Status ?? OrderStatus.Mới,
            PhysicalStatus = order.OrderOps?.PhysicalStatus ?? OrderPhysicalStatus.WaitingToPickup,
            StatusContent = order.OrderOps?.StatusContent ?? "",
            RouteName = "",
            CustomerName = order.Customer?.FullName ?? "",
            CustomerUserName = order.Customer?.UserName ?? "",
            CustomerId = order.CustomerId,
            PicId = order.OrderOps?.PicId ?? 0,
            PicUserName = order.OrderOps?.PicUserName ?? "",
            OrderDirection = order.OrderOps?.OrderDirection ?? OrderDirection.Túi,
            CreatedTime = order.CreatedTime,
            UpdatedTime = order.UpdatedTime
        };
    }

    /// <summary>
    /// Uses the same mapping as GetOrderDetailGeneral but matches on Code, so a change to one
    /// mapping needs the same change in the other. If several orders share a code,
    /// FirstOrDefaultAsync returns whichever one the database yields first.
    /// </summary>
    public async Task<OrderDetailGeneralModel?> GetOrderDetailGeneralByCode(string code)
    {
        var order = await _orderRepository.Query()
            .AsNoTracking()
            .Include(x => x.OrderOps)
            .Include(x => x.Customer)
            .FirstOrDefaultAsync(x => x.Code == code);

        if (order == null) return null;

        return new OrderDetailGeneralModel
        {
            Code = order.Code ?? "",
            Status = order.OrderOps?.Status ?? OrderStatus.Mới,
            PhysicalStatus = order.OrderOps?.PhysicalStatus ?? OrderPhysicalStatus.WaitingToPickup,
            StatusContent = order.OrderOps?.StatusContent ?? "",
            RouteName = "",
            CustomerName = order.Customer?.FullName ?? "",
            CustomerUserName = order.Customer?.UserName ?? "",
            CustomerId = order.CustomerId,
            PicId = order.OrderOps?.PicId ?? 0,
            PicUserName = order.OrderOps?.PicUserName ?? "",
            OrderDirection = order.OrderOps?.OrderDirection ?? OrderDirection.Túi,
            CreatedTime = order.CreatedTime,
            UpdatedTime = order.UpdatedTime
        };
    }

    /// <summary>
    /// Lấy media cho đơn hàng - cả trực tiếp và qua tracks
    /// </summary>
    private async Task<List<MediaItem>> GetMediaByOrderIdOptimizedAsync(int orderId)
    {
        // Holds the converted items. The catch block replaces it with a new empty list, so items
        // added before a failure are dropped.
        var mediaItems = new List<MediaItem>();
        try
        {
            // Query 1: Lấy media trực tiếp
            var directMedia = await _mediaRepository.Query()
                .Where(m => m.OrderId == orderId)
                .OrderBy(m => m.DisplayOrder)
                .ThenBy(m => m.CreatedTime)
                .ToListAsync();

            // Query 2: Lấy media qua tracks
            var orderTrackIds = await _orderTrackRepository.Query()
                .Where(ot => ot.OrderId == orderId)
                .Select(ot => ot.Id)
                .ToListAsync();

            var trackMedia = new List<Media>();
            // Skips the second media query when the order has no tracks.
            if (orderTrackIds.Any())
            {
                // Contains over the list of track IDs becomes an IN filter. After this, Union with
                // MediaComparer keeps the direct media first, in their own order, then appends
                // track media the comparer does not match to a direct one. The merged list is
                // therefore not sorted by DisplayOrder as a whole.
                trackMedia = await _mediaRepository.Query()
                    .Where(m => orderTrackIds.Contains(m.OrderTrackId))
                    .OrderBy(m => m.DisplayOrder)
                    .ThenBy(m => m.CreatedTime)
                    .ToListAsync();
            }

            // Merge và remove duplicates
            var allMedia = directMedia.Union(trackMedia, new MediaComparer()).ToList();

            // Convert to MediaItem
            foreach (var media in allMedia)
            {
                // Each URL is resolved with its own sequential await. An exception from any item
                // falls to the catch and empties the whole result.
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
                mediaItems.Add(mediaItem);
            }
        }
        catch (Exception)
        {
            // Don't fail the entire request
            mediaItems = new List<MediaItem>();
        }
        
        // Empty when the order has no media, or when any query or URL lookup threw.
        return mediaItems;
    }

    /// <summary>
    /// Build coordinate lookup for addresses
    /// </summary>
    private async Task<Dictionary<int, OrderCoordHelper.LocationCoord>> BuildAddressCoordLookupAsync(IEnumerable<IAddressCoord> addresses)
    {
        // When no address yields a location ID, an empty lookup is returned and the location
        // service is never called.
        var locationIds = OrderCoordHelper.CollectCoordLocationIds(addresses);
        if (!locationIds.Any())
        {
            return new Dictionary<int, OrderCoordHelper.LocationCoord>();
        }

        // One batched call for all location IDs; the helper then keys the coordinates by location
        // ID.
        var locations = await _locationService.GetByIds(locationIds);
        return OrderCoordHelper.BuildCoordLookup(locations);
    }

    /// <summary>
    /// Common method to enrich order items with related data
    /// </summary>
    private async Task EnrichOrderItemsAsync(IEnumerable<DTO.Items.Orders.OrderItem> orderItems)
    {
        // Returns without work for null or empty input. Items are enumerated several times and
        // edited in place, so callers pass a materialized collection for the edits to stay
        // visible.
        if (orderItems == null || !orderItems.Any()) return;

        // Collect necessary IDs
        var allAddresses = orderItems.SelectMany(i => i.Addresses).ToList();
        // Keeps positive ward IDs without duplicates, so each ward is looked up once for all
        // orders.
        var wardIds = allAddresses.Where(a => a.WardId > 0).Select(a => a.WardId).Distinct().ToList();

        // Batch get full addresses
        var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);
        // Same coordinate lookup as BuildAddressCoordLookupAsync, built over the addresses of
        // every item at once.
        var allCoordLocationIds = OrderCoordHelper.CollectCoordLocationIds(allAddresses);
        var coordLookup = allCoordLocationIds.Any()
            ? OrderCoordHelper.BuildCoordLookup(await _locationService.GetByIds(allCoordLocationIds))
            : new Dictionary<int, OrderCoordHelper.LocationCoord>();

        // Get sale users
        var userIds = orderItems.Select(i => i.SaleId).ToList();
        // Sale IDs are collected without filtering, so zero or repeated IDs are passed to the user
        // service as they are.
        var saleItems = new List<DTO.Items.Identity.StaffItem>();

        if (userIds != null && userIds.Any())
        {
            saleItems = await _userService.GetByListIdAsync(userIds);
        }

        // Collect agency IDs for lookup
        var agencyIds = orderItems
            .Where(o => o.OrderOps != null)
            .SelectMany(o => new[] { 
                o.OrderOps.AgencyId, 
                o.OrderOps.ExpectAgencyPickupId,
                o.OrderOps.ExpectAgencyDeliveryId,
                o.OrderOps.ExpectAgencyReturnId
            })
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // Query agency names
        var agencyNames = new Dictionary<int, string>();
        // When no order references an agency, the database is not queried.
        if (agencyIds.Any())
        {
            // On failure agencyNames stays empty, and every agency name field keeps its existing
            // value.
            try
            {
                // Dapper expands the Ids list into an IN list of parameters, so all agencies are
                // fetched in one round trip.
                var agencies = await _dbConnection.QueryAsync<AgencyNameDto>(
                    "SELECT Id, Name FROM Agency WHERE Id IN @Ids",
                    new { Ids = agencyIds });
                foreach (var agency in agencies)
                {
                    // Indexer assignment overwrites instead of throwing if the same Id comes back
                    // twice.
                    agencyNames[agency.Id] = agency.Name;
                }
            }
            catch (Exception)
            {
                // Continue without agency names
            }
        }

        // Fetch goods attributes for all orders in batch
        var allOrderIds = orderItems.Select(o => o.Id).Where(id => id > 0).Distinct().ToList();
        // Only positive, distinct order IDs are requested. An item with no entry in the map keeps
        // its current GoodsAttributes.
        var goodsAttributesMap = await _orderGoodsAttributeService.GetByOrderIdsAsync(allOrderIds);

        // Enrich each order item
        foreach (var order in orderItems)
        {
            // Set goods attributes
            if (goodsAttributesMap.TryGetValue(order.Id, out var attrs))
            {
                order.GoodsAttributes = attrs;
            }

            // Set sale username
            if (order.SaleId > 0)
            {
                // Linear search over the fetched sale users for each item. An unmatched SaleId
                // leaves SaleUserName unchanged.
                var sale = saleItems.FirstOrDefault(s => s.Id == order.SaleId);
                if (sale != null && sale.Id > 0)
                {
                    order.SaleUserName = sale.UserName;
                }
            }

            // Set agency names from lookup
            if (order.OrderOps != null)
            {
                // Each of the four names is set only when its ID is positive and was returned by
                // the agency query.
                if (order.OrderOps.AgencyId > 0 && agencyNames.TryGetValue(order.OrderOps.AgencyId, out var agencyName))
                {
                    order.OrderOps.AgencyName = agencyName;
                }
                if (order.OrderOps.ExpectAgencyPickupId > 0 && agencyNames.TryGetValue(order.OrderOps.ExpectAgencyPickupId, out var expectPickupName))
                {
                    order.OrderOps.ExpectAgencyPickupName = expectPickupName;
                }
                if (order.OrderOps.ExpectAgencyDeliveryId > 0 && agencyNames.TryGetValue(order.OrderOps.ExpectAgencyDeliveryId, out var expectDeliveryName))
                {
                    order.OrderOps.ExpectAgencyDeliveryName = expectDeliveryName;
                }
                if (order.OrderOps.ExpectAgencyReturnId > 0 && agencyNames.TryGetValue(order.OrderOps.ExpectAgencyReturnId, out var expectReturnName))
                {
                    order.OrderOps.ExpectAgencyReturnName = expectReturnName;
                }
            }

            // Determine address types used for the route name
            var orderDirection = order.OrderOps?.OrderDirection ?? OrderDirection.Xuôi;
            // A missing OrderOps counts as Xuôi. For Ngược the route runs from the GiaoHang city
            // to the Nhan city; for any other direction it runs from the LayHang city to the
            // GiaoHang city.
            var addressTypesDisplayed = orderDirection == OrderDirection.Ngược 
                ? new[] { AddressType.GiaoHang, AddressType.Nhan }
                : new[] { AddressType.LayHang, AddressType.GiaoHang };
            
            // Fill full address and coordinates for each address
            foreach (var address in order.Addresses)
            {
                // Fill full address
                if (address.WardId > 0)
                {
                    // Linear search over the ward results. For example, Address1 "12 Main St" and
                    // ward FullAddress "Ward 1, City A" give "12 Main St, Ward 1, City A", with
                    // CityName set to the ward's city.
                    var wardAddress = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                    if (wardAddress != null && wardAddress.Id > 0)
                    {
                        address.FullAddress = address.Address1 + ", " + wardAddress.FullAddress;
                        address.CityName = wardAddress.CityName;
                    }
                }

                // Fill coordinates from location
                OrderCoordHelper.FillAddressCoord(address, coordLookup);
            }

            // Build route name from city names
            var cityNames = new List<string>();
            // Uses the first address of each type. A type with no address, or with an empty
            // CityName, is skipped.
            foreach (var addrType in addressTypesDisplayed)
            {
                var addr = order.Addresses.FirstOrDefault(a => a.AddressType == addrType);
                if (addr != null && !string.IsNullOrEmpty(addr.CityName))
                {
                    cityNames.Add(addr.CityName);
                }
            }
            // Two cities "A" and "B" give "A - B", one city gives just "A", and none gives "".
            order.RouteName = string.Join(" - ", cityNames);
        }
    }

    #endregion
}
