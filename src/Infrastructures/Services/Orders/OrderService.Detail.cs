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
    /// <summary>
    /// Builds one order's full detail view, or an empty shell with blank general fields when the
    /// code is null, empty or unknown. Nothing is added to an empty shell, so callers must check
    /// the code rather than expect null.
    /// </summary>
    public async Task<OrderDetailWithUnitsModel> GetOrderDetailAsync(string code, CurrentUser currentUser)
    {
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        // Holding the Founder role, in any letter case, makes the order editable without the
        // per-order permission check.
        var isAdmin = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(code))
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

        var data = await _orderRepository.Query()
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
        if (data == null)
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

        var data1 = data.ToDetailModel();
        var id = currentUser.UserId;
        // Editable is copied from here into the result, so it has to be set before that result is
        // built.
        data1.Editable =
            isAdmin || await _orderPermissionService.CanEditOrderAsync(data, id);

        var data2 = new OrderDetailWithUnitsModel
        {
            Id = data1.Id,
            General = data1.General,
            Finance = data1.Finance,
            Addresses = data1.Addresses,
            Packages = data.Packages?.Select(p => p.ToResponseItem()).ToList()
                       ?? new List<OrderPackageResponseItem>(),
            Tracks = data1.Tracks,
            MediaItems = new List<MediaItem>(),
            CreatedTime = data1.CreatedTime,
            UpdatedTime = data1.UpdatedTime,
            Editable = data1.Editable,
        };
        // Tracks are listed newest first by CreatedTime; a null or empty list is left as it is.
        if (data2.Tracks != null && data2.Tracks.Any())
        {
            data2.Tracks = data2.Tracks.OrderByDescending(t => t.CreatedTime).ToList();
        }

        if (data2.Addresses != null)
        {
            // Only positive ward ids are looked up, and each only once, even when several
            // addresses share a ward.
            var wardIds = data2.Addresses
                .Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);
            var addressCoordMap = await BuildAddressCoordLookupAsync(data2.Addresses);

            var indexRoute = 1;
            foreach (var address in data2.Addresses)
            {
                if (address.WardId > 0)
                {
                    var fa = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                    if (fa != null && fa.Id > 0)
                    {
                        address.FullAddress = address.Address1 + ", " + fa.FullAddress;
                        if (indexRoute == 1)
                        {
                            // The route name is the city of each resolved address, in address
                            // order, joined by " - " (for example "A - B - C"). Addresses whose
                            // ward does not resolve are skipped and do not count as a leg.
                            data2.General.RouteName += fa.CityName;
                        }
                        else
                        {
                            data2.General.RouteName += " - " + fa.CityName;
                        }
                        indexRoute++;
                    }
                }

                // Coordinates are filled for every address, including those with no ward or an
                // unresolved one.
                OrderCoordHelper.FillAddressCoord(address, addressCoordMap);
            }
            fullAddresses = null;
        }

        if (data.OrderOps != null)
        {
            // The current, expected pickup and expected delivery agencies may be the same one, so
            // zero ids are dropped and duplicates are merged before one lookup.
            var agencyIds = new[] { data.OrderOps.AgencyId, data.OrderOps.ExpectAgencyPickupId, data.OrderOps.ExpectAgencyDeliveryId }
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (agencyIds.Any())
            {
                // A failed name lookup is swallowed, so the detail still returns with the agency
                // names left unset rather than failing the whole request.
                try
                {
                    var agencies = await _dbConnection.QueryAsync<AgencyNameDto>(
                        "SELECT Id, Name FROM Agency WHERE Id IN @Ids",
                        new { Ids = agencyIds });
                    var agencyNameMap = agencies.ToDictionary(a => a.Id, a => a.Name);

                    if (data.OrderOps.AgencyId > 0 && agencyNameMap.TryGetValue(data.OrderOps.AgencyId, out var agencyName))
                        data2.General.AgencyName = agencyName;
                    if (data.OrderOps.ExpectAgencyPickupId > 0 && agencyNameMap.TryGetValue(data.OrderOps.ExpectAgencyPickupId, out var pickupName))
                        data2.General.ExpectAgencyPickupName = pickupName;
                    if (data.OrderOps.ExpectAgencyDeliveryId > 0 && agencyNameMap.TryGetValue(data.OrderOps.ExpectAgencyDeliveryId, out var deliveryName))
                        data2.General.ExpectAgencyDeliveryName = deliveryName;
                }
                catch (Exception)
                {
                }
            }
        }

        // Pickup and delivery times stay unset when the order has no time-track record.
        if (data.OrderTimeTrack != null)
        {
            data2.General.PickupTime = data.OrderTimeTrack.PickupTime;
            data2.General.DeliveryTime = data.OrderTimeTrack.DeliveryDate;
        }

        data2.MediaItems = await GetMediaByOrderIdOptimizedAsync(data.Id);
        data2.GoodsCategoryId = data.GoodsCategoryId;
        data2.GoodsAttributes = await _orderGoodsAttributeService.GetByOrderIdAsync(data.Id);

        return data2;
    }
}
