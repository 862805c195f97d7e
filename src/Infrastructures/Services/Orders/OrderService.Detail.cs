/*
 * Builds the detail view of one order for the current user. It loads the order with its related
 * entities through Entity Framework and maps it to a detail model. It then adds ward-based full
 * addresses, a route name, coordinates, agency names read with a raw Dapper query, pickup and
 * delivery times, media and goods attributes. Edit rights come either from the Founder role or
 * from the order permission service. An empty code and an unknown code both return the same
 * placeholder model with empty strings and lists instead of null.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders;

public partial class OrderService : IOrderService
{
    public async Task<OrderDetailWithUnitsModel> GetOrderDetailAsync(string code, CurrentUser currentUser)
    {
        // Roles are fetched before the code is checked, so even a call with an empty code reaches
        // the user service.
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        var isAdmin = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(code))
        {
            // The placeholder leaves Id, Packages, Tracks and Addresses at their defaults; only
            // the listed fields are set.
            return new OrderDetailWithUnitsModel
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

        // AsSplitQuery sends one SQL query per included collection, so Tracks, Packages and
        // Addresses are not multiplied together into a single joined result; the first order
        // matching the code is taken.
        var order = await _orderRepository.Query()
            .Include(o => o.Customer)
            .Include(o => o.OrderOps)
            .Include(o => o.OrderFin)
            .Include(o => o.OrderTimeTrack)
            .Include(o => o.Tracks)
                .ThenInclude(t => t.Agency)
            .Include(o => o.Packages)
            .Include(o => o.Addresses)
            .AsSplitQuery()
            .Where(c => c.Code == code)
            .FirstOrDefaultAsync(o => o.Code == code);
        if (order == null)
        {
            return new OrderDetailWithUnitsModel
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

        var detail = order.ToDetailModel();
        // The permission service is consulted only when the user is not a Founder, because the OR
        // short-circuits.
        detail.Editable =
            isAdmin || await _orderPermissionService.CanEditOrderAsync(order, currentUser.UserId);

        var result = new OrderDetailWithUnitsModel
        {
            Id = detail.Id,
            General = detail.General,
            Finance = detail.Finance,
            Addresses = detail.Addresses,
            Packages = order.Packages?.Select(p => p.ToResponseItem()).ToList()
                       ?? new List<OrderPackageResponseItem>(),
            Tracks = detail.Tracks,
            MediaItems = new List<MediaItem>(),
            CreatedTime = detail.CreatedTime,
            UpdatedTime = detail.UpdatedTime,
            Editable = detail.Editable,
        };
        if (result.Tracks != null && result.Tracks.Any())
        {
            // Tracks are reordered newest first.
            result.Tracks = result.Tracks.OrderByDescending(t => t.CreatedTime).ToList();
        }

        if (result.Addresses != null)
        {
            // Only positive ward ids are kept, and duplicates are removed so each ward is looked
            // up once.
            var wardIds = result.Addresses
                .Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);
            var addressCoordMap = await BuildAddressCoordLookupAsync(result.Addresses);

            // The counter rises only for addresses whose ward resolved, so the separator depends
            // on resolved cities, not list position: resolved cities A, B, C are appended to
            // RouteName as "A - B - C".
            var indexRoute = 1;
            foreach (var address in result.Addresses)
            {
                if (address.WardId > 0)
                {
                    var wardAddress = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                    if (wardAddress != null && wardAddress.Id > 0)
                    {
                        address.FullAddress = address.Address1 + ", " + wardAddress.FullAddress;
                        if (indexRoute == 1)
                        {
                            // The city is appended to whatever RouteName the mapping already
                            // produced rather than replacing it.
                            result.General.RouteName += wardAddress.CityName;
                        }
                        else
                        {
                            result.General.RouteName += " - " + wardAddress.CityName;
                        }
                        indexRoute++;
                    }
                }

                // Coordinates are filled for every address, including those with no ward or an
                // unresolved ward.
                OrderCoordHelper.FillAddressCoord(address, addressCoordMap);
            }
            fullAddresses = null;
        }

        if (order.OrderOps != null)
        {
            // Non-positive ids are dropped and duplicates merged; for example, pickup and delivery
            // agencies both set to 7 with AgencyId 3 give the id list [3, 7].
            var agencyIds = new[] { order.OrderOps.AgencyId, order.OrderOps.ExpectAgencyPickupId, order.OrderOps.ExpectAgencyDeliveryId }
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (agencyIds.Any())
            {
                try
                {
                    // Dapper expands the list parameter into the IN clause; any exception in this
                    // block is caught, leaving the agency names unset while the rest of the detail
                    // is still returned.
                    var agencies = await _dbConnection.QueryAsync<AgencyNameDto>(
                        "SELECT Id, Name FROM Agency WHERE Id IN @Ids",
                        new { Ids = agencyIds });
                    var agencyNameMap = agencies.ToDictionary(a => a.Id, a => a.Name);

                    if (order.OrderOps.AgencyId > 0 && agencyNameMap.TryGetValue(order.OrderOps.AgencyId, out var agencyName))
                        result.General.AgencyName = agencyName;
                    if (order.OrderOps.ExpectAgencyPickupId > 0 && agencyNameMap.TryGetValue(order.OrderOps.ExpectAgencyPickupId, out var pickupName))
                        result.General.ExpectAgencyPickupName = pickupName;
                    if (order.OrderOps.ExpectAgencyDeliveryId > 0 && agencyNameMap.TryGetValue(order.OrderOps.ExpectAgencyDeliveryId, out var deliveryName))
                        result.General.ExpectAgencyDeliveryName = deliveryName;
                }
                catch (Exception)
                {
                }
            }
        }

        if (order.OrderTimeTrack != null)
        {
            // Pickup and delivery times are set only when a time-tracking row is loaded; otherwise
            // they keep their defaults.
            result.General.PickupTime = order.OrderTimeTrack.PickupTime;
            result.General.DeliveryTime = order.OrderTimeTrack.DeliveryDate;
        }

        // Media and goods attributes are loaded by the order's Id after all other fields are
        // filled.
        result.MediaItems = await GetMediaByOrderIdOptimizedAsync(order.Id);
        result.GoodsCategoryId = order.GoodsCategoryId;
        result.GoodsAttributes = await _orderGoodsAttributeService.GetByOrderIdAsync(order.Id);

        return result;
    }
}
