/*
 * Builds the detail view of one order looked up by its code. An empty code returns a model with
 * blank sections. Otherwise the order is loaded with its related data in one split query, mapped
 * with ToDetailModel and checked for edit permission. When the order exists, its tracks are sorted
 * newest first and each address gets a full address and coordinates. The route name is built from
 * the resolved cities, and media, goods category and goods attributes are attached before the
 * model is wrapped in the result.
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
    public async Task<OrderDetailWithUnitsModel> OrderDetailByCodeWithUnits(string code, CurrentUser currentUser)
    {
        // Only null or "" take this path, so a whitespace code still goes to the query. This
        // branch fills the top-level sections and leaves OrderDetail unset, while the two later
        // returns set only OrderDetail and OrderJobDriver.
        if (string.IsNullOrEmpty(code))
        {
            return new OrderDetailWithUnitsModel()
            {
                General = new OrderDetailGeneralModel(),
                Finance = new OrderDetailFinModel(),
                OrderJobModel = new OrderJobModel(),
                Driver = new DriverInformationModel(),
                MediaItems = new List<MediaItem>()
            };
        }

        // AsSplitQuery makes EF Core load the included collections with separate SQL statements
        // instead of one wide join. FirstOrDefaultAsync yields null when no order has this code.
        var order =await _orderRepository.Query()
            .Include(o => o.OrderOps)
            .Include(o => o.Customer)
            .ThenInclude(c => c.User)
            .Include(o => o.OrderOps)
            .Include(o => o.OrderFin)
            .Include(o => o.Tracks)
            .ThenInclude(t => t.Agency)
            .Include(o => o.Packages)
            .Include(o => o.Addresses)
            .AsSplitQuery()
            .Where(c => c.Code == code).FirstOrDefaultAsync();
        
        // Mapping and the permission check run before the null check below, so they receive a null
        // order when the code does not exist.
        var result = order.ToDetailModel();
        result.Editable = await _orderPermissionService.CanEditOrderAsync(order, currentUser.UserId);
        // The driver list is always returned empty from this method.
        var editingDrivers = new List<DriverInformationModel>();
        if (order == null)
        {
            return new OrderDetailWithUnitsModel()
            {
                OrderDetail = result,
                OrderJobDriver = editingDrivers
            };
        }

        // Tự động sắp xếp thứ tự Track của các đơn
        if (result.Tracks != null && result.Tracks.Any())
        {
            // OrderByDescending is a stable sort, so tracks with equal CreatedTime keep the order
            // the mapping gave them.
            result.Tracks = result.Tracks.OrderByDescending(t => t.CreatedTime).ToList();
        }
        
        // Full địa chỉ
        if (result.Addresses != null)
        {
            // Only positive ward ids are sent, each once, so the location lookup gets one entry
            // per distinct ward.
            var wardIds = result.Addresses
                .Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            var fullAddresses = await _locationService.GetFullAddress(wardIds);
            // The coordinate lookup is built once for all addresses and reused by FillAddressCoord
            // inside the loop.
            var coordLookup = await BuildAddressCoordLookupAsync(result.Addresses);
            // index counts only addresses whose ward resolved, so the first resolved one adds the
            // bare city and the rest add " - " plus their city. For example, cities A, B and C
            // give "A - B - C" if RouteName started null or empty.
            var index = 1;
            foreach (var address in result.Addresses)
            {
                if (address.WardId > 0)
                {
                    // A result with Id 0 is treated the same as no match. In that case FullAddress
                    // and the route keep their mapped values.
                    var fullAddress = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                    if (fullAddress != null && fullAddress.Id > 0)
                    {
                        // The street line comes first and the ward's full address second, joined
                        // by ", ".
                        address.FullAddress = address.Address1 + ", " +
                             fullAddress.FullAddress;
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
                
                // This runs for every address, including those with no ward or an unresolved ward.
                OrderCoordHelper.FillAddressCoord(address, coordLookup);
            }
        }
        // order is non-null here because the null case returned above.
        result.MediaItems = await GetMediaByOrderIdOptimizedAsync(order.Id);
        result.GoodsCategoryId = order.GoodsCategoryId;
        result.GoodsAttributes = await _orderGoodsAttributeService.GetByOrderIdAsync(order.Id);
        
        return new OrderDetailWithUnitsModel()
        {
            OrderDetail = result,
            OrderJobDriver = editingDrivers
        };
    }
}
