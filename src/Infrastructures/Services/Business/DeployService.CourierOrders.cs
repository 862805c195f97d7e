/*
 * Builds one page of a courier's orders for deployment. It filters by a positive PicId and by
 * status pairs, sorts by OrderOps.DisplayOrder, and then fills each returned item with data the
 * base query does not carry. GetDeployDetail first narrows an EF query on _orderRepository and
 * projects the page through ToItem. For that page only, it then batch-loads agency names, location
 * text, coordinates, sale staff and media, and merges them in memory. A missing or non-positive
 * PicId skips the query entirely and returns an empty SmartTableResult.
 */
#nullable disable

using Soldevel.BackEnd.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Settings;
using Lada.Framework.DTO.SmartTable;
using AutoMapper.QueryableExtensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Formats.Tar;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Unicode;
using System.Threading.Tasks;
using Dapper;
using Hangfire;
using Microsoft.Data.SqlClient;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        /// <summary>
        /// Returns an empty result unless the search predicate carries a PicId above zero.
        /// DeployFilter picks which state groups to include; with no usable filter, every listed
        /// active status pair is included.
        /// </summary>
        public async Task<SmartTableResult<OrderItem>> GetDeployDetail(SmartTableParam param)
        {
            // This empty instance is what the caller gets whenever hasData ends up false, so the
            // result is never null.
            var gridData = new SmartTableResult<OrderItem>();

            // The query stays deferred until ToSmartTableResultAsync runs, so each Where below
            // only adds SQL conditions.
            var query = _orderRepository.Query();
            var hasData = true;

            // Each level of the chain is checked for null, so a null param, a missing Search, a
            // missing PredicateObject or a missing PicId all end in the empty result rather than
            // an exception.
            if (param != null && param.Search != null && param.Search.PredicateObject != null && param.Search.PredicateObject.PicId != null)
            {
                // A PicId of zero or less is treated the same as an absent one.
                var picId = (int)param.Search.PredicateObject.PicId;
                if (picId > 0)
                {
                    // An order is excluded if either Status or PhysicalStatus is the cancel value,
                    // even when the other field would match a state below.
                    query = query.Where(x => x.OrderOps.PicId == picId
                                             && x.OrderOps.Status != OrderConstants.Status_Cancel
                                             && x.OrderOps.PhysicalStatus != OrderConstants.PhysicalStatus_Cancel);

                    var selectedStates = new List<string>();

                    // DeployFilter accepts two shapes: a JSON array such as
                    // ["PickingUp","Delivery"], or a comma-separated string such as "PickingUp,
                    // Delivery". Both yield the list PickingUp, Delivery.
                    if (param.Search.PredicateObject.DeployFilter != null)
                    {
                        var jsonArray = param.Search.PredicateObject.DeployFilter as JArray;
                        if (jsonArray != null)
                        {
                            // ToObject can return null, so the fallback keeps selectedStates a
                            // non-null list.
                            selectedStates = jsonArray.ToObject<List<string>>() ?? new List<string>();
                        }
                        else
                        {
                            // Try to parse as string and split by comma
                            string filterString = param.Search.PredicateObject.DeployFilter;
                            if (!string.IsNullOrWhiteSpace(filterString))
                            {
                                // RemoveEmptyEntries drops the gap in "a,,b". An entry of only
                                // spaces survives the split and becomes an empty string after
                                // Trim, which matches no state name.
                                selectedStates = filterString.Split(',', StringSplitOptions.RemoveEmptyEntries)
                                                             .Select(s => s.Trim())
                                                             .ToList();
                            }
                        }
                    }

                    // A null filter, a blank string or an empty array all leave the list empty and
                    // take the default branch below.
                    if (selectedStates.Any())
                    {
                        // Names are matched exactly and case-sensitively. If the list holds only
                        // unrecognised names, every flag is false, the whole predicate is false
                        // and the page comes back empty.
                        var hasPickingUp = selectedStates.Contains("PickingUp");
                        var hasPickedUp = selectedStates.Contains("PickedUp");
                        var hasPickup = selectedStates.Contains("Pickup");
                        var hasDelivering = selectedStates.Contains("Delivering");
                        var hasDelivery = selectedStates.Contains("Delivery");

                        // The flags are plain booleans captured from the method, so each group is
                        // switched on or off as a whole while the OR across groups returns an
                        // order once even when it fits several selected groups. Pickup overlaps
                        // PickingUp and PickedUp except for the Pending_Picking pairs. Delivering
                        // and Delivery test the same four pairs.
                        query = query.Where(x =>
                            // PICKINGUP
                            (hasPickingUp && ((x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_New) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pickup_Fail) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_PickingUp) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_New) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pickup_Fail) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_PickingUp)
                            )) ||
                            // PICKEDUP
                            (hasPickedUp && (x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Picked_Up)) ||
                            // PICKUP
                            (hasPickup && ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Picked_Up) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_New) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pickup_Fail) ||
                            (x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_PickingUp)
                            )) ||
                            // DELIVERING
                            (hasDelivering && ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery)) ||
                            (x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock))
                            )) ||
                            // DELIVERY
                            (hasDelivery && ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery)) ||
                            (x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock))
                            ))
                        );
                    }
                    else
                    {
                        // Phân công: hiển thị tất cả đơn chưa hoàn thành
                        query = query.Where(x =>
                            ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Picked_Up) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_New)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pickup_Fail)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_PickingUp)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_New)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pickup_Fail)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Pending_Picking && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_PickingUp)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Wait_Hub_Delivering && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Pending_Delivery)) ||
                            ((x.OrderOps.Status == OrderConstants.Status_Receiver_Confirm_Process && x.OrderOps.PhysicalStatus == OrderConstants.PhysicalStatus_Wait_Out_Stock)))
                        );
                    }
                }
                else
                {
                    // A PicId of zero or less sets hasData to false, so nothing is queried and
                    // Sort is left untouched.
                    hasData = false;
                }
            }
            else
            {
                // This branch is also reached with param null, which is why the sort assignment
                // below sits inside the hasData check.
                hasData = false;
            }


            if (hasData)
            {
                // Any sort sent by the client is replaced. Rows always come back by the path
                // string "OrderOps.DisplayOrder", ascending.
                param.Sort = new Sort()
                {
                    Predicate = $"{nameof(Order.OrderOps)}.{nameof(OrderOps.DisplayOrder)}",
                    Reverse = false
                };
                // The Includes load OrderFin, OrderOps, Addresses and Packages with each order
                // before the ToItem projection runs. The result holds only the items for the page
                // described by param.
                gridData = await query.Include(o => o.OrderFin).Include(o => o.OrderOps).Include(o => o.Addresses).Include(o => o.Packages)
                                .ToSmartTableResultAsync(
                                param,
                                 x => x.ToItem()
                );

                // All later enrichment works on the current page's items only, so its cost grows
                // with page size, not with the total row count.
                if (gridData.Items.Any())
                {
                    // Load expect agency names after query completes
                    await PopulateExpectAgencyNames(gridData.Items.ToList());

                    // Batch load full addresses: collect all unique ward IDs and district IDs from all orders
                    var addresses = gridData.Items.SelectMany(i => i.Addresses).ToList();
                    // Only addresses with a positive WardId join the ward lookup, and Distinct
                    // keeps a ward shared by several orders to a single entry. This call runs even
                    // when the list is empty.
                    var wardIds = addresses.Where(a => a.WardId > 0).Select(a => a.WardId).Distinct().ToList();
                    var fullAddresses = await _locationService.GetFullAddress(wardIds, 3);

                    // Also collect district IDs for addresses that don't have ward
                    var districtIds = addresses.Where(a => a.WardId == 0 && a.DistrictId > 0).Select(a => a.DistrictId).Distinct().ToList();
                    // District lookup is used only for addresses without a ward, and the call is
                    // skipped when there are none.
                    var fullDistrictAddresses = districtIds.Any()
                        ? await _locationService.GetFullAddress(districtIds, 2)
                        : new List<FullAddressItem>();

                    // Coordinates come from the location rows for both ward and district IDs, so
                    // an address with either kind can get coordinates.
                    var coordLocationIds = wardIds.Concat(districtIds).Distinct().ToList();
                    var coordLocations = coordLocationIds.Any()
                        ? await _locationRepository.Query().Where(l => coordLocationIds.Contains(l.Id)).ToListAsync()
                        : new List<Lada.Framework.Data.Domains.Categories.Location>();
                    // The location rows are turned into a lookup here so FillAddressCoord can
                    // resolve each address without another query.
                    var coordLookup = OrderCoordHelper.BuildCoordLookup(coordLocations);
                    
                    // Get list of staff IDs to load
                    var saleIds = gridData.Items.Select(i => i.SaleId).ToList();
                    
                    // Batch load staff details for all sale IDs
                    var saleItems = new List<StaffItem>();
                    // saleIds comes from ToList and so is never null. It can hold duplicates or
                    // zeros, since every item contributes its SaleId unfiltered.
                    if (saleIds != null && saleIds.Any())
                    {
                        saleItems = await _userService.GetByListIdAsync(saleIds);
                    }

                    // Batch load medias for all orders in the grid
                    var orderIds = gridData.Items.Select(o => o.Id).ToList();
                    // Media for the whole page is fetched in one query and ordered by OrderId,
                    // then DisplayOrder, then CreatedTime. The per-order Where below keeps that
                    // order, so each order's media appear by DisplayOrder with CreatedTime
                    // breaking ties.
                    var mediaList = await _mediaRepository.Query()
                        .Where(m => orderIds.Contains(m.OrderId))
                        .OrderBy(m => m.OrderId)
                        .ThenBy(m => m.DisplayOrder)
                        .ThenBy(m => m.CreatedTime)
                        .ToListAsync();
                    
                    // The joins below use linear scans over the batch-loaded lists, which stays
                    // cheap because the lists only cover one page.
                    foreach (var order in gridData.Items)
                    {
                        // Get SaleUserName from batch-loaded saleItems
                        if (order.SaleId > 0)
                        {
                            // Orders whose sale staff is not found, or is found with a
                            // non-positive Id, keep whatever SaleUserName ToItem produced.
                            var saleItem = saleItems.FirstOrDefault(s => s.Id == order.SaleId);
                            if (saleItem != null && saleItem.Id > 0)
                            {
                                order.SaleUserName = saleItem.UserName;
                            }
                        }

                        // routeIndex counts only addresses that resolved to a location, so an
                        // unresolved first address does not stop the next one from starting the
                        // route. Three resolved cities A, B, C give "A - B - C".
                        int routeIndex = 1;
                        // Populate full address and route name for each address
                        foreach (var address in order.Addresses)
                        {
                            // WardId takes priority, and the district lookup is used only when
                            // WardId is not positive.
                            if (address.WardId > 0)
                            {
                                var fullAddress = fullAddresses.FirstOrDefault(f => f.Id == address.WardId);
                                if (fullAddress != null && fullAddress.Id > 0)
                                {
                                    // Format: Address1 + ", " + Ward + ", " + District + ", " + City
                                    address.FullAddress = address.Address1 + ", " + fullAddress.FullAddress;
                                    
                                    // Use first address for RouteName, then add City from subsequent addresses
                                    if (routeIndex == 1)
                                    {
                                        // The first name is appended with += rather than assigned,
                                        // so any RouteName text set by ToItem stays in front. If
                                        // RouteName is null, the result is just the city name.
                                        order.RouteName += fullAddress.CityName;
                                    }
                                    else
                                    {
                                        order.RouteName = order.RouteName + " - " + fullAddress.CityName;
                                    }
                                    routeIndex++;
                                }
                            }
                            else if (address.DistrictId > 0)
                            {
                                // If no ward, use district only
                                var fullDistrictAddress = fullDistrictAddresses.FirstOrDefault(f => f.Id == address.DistrictId);
                                if (fullDistrictAddress != null && fullDistrictAddress.Id > 0)
                                {
                                    // Format: Address1 + ", " + District + ", " + City
                                    address.FullAddress = address.Address1 + ", " + fullDistrictAddress.FullAddress;
                                    
                                    // Extract the last part of FullAddress for RouteName
                                    var districtParts = fullDistrictAddress.FullAddress.Split(',');
                                    // For a district string such as "D, C", the last
                                    // comma-separated part gives "C". A string without a comma
                                    // splits into one part and is used whole.
                                    var districtName = districtParts.Length > 1 ? districtParts.Last().Trim() : fullDistrictAddress.FullAddress;
                                    
                                    if (routeIndex == 1)
                                    {
                                        order.RouteName += districtName;
                                    }
                                    else
                                    {
                                        order.RouteName = order.RouteName + " - " + districtName;
                                    }
                                    routeIndex++;
                                }
                            }
                            // Coordinates are filled for every address, including those whose ward
                            // or district text did not resolve.
                            OrderCoordHelper.FillAddressCoord(address, coordLookup);
                        }

                        // Add medias for this order
                        var orderMedias = mediaList.Where(m => m.OrderId == order.Id).ToList();
                        // MediaItems is always replaced with a fresh list, so an order with no
                        // media ends up with an empty list, not null. URLs are resolved one media
                        // at a time, awaiting each call in turn.
                        order.MediaItems = new List<MediaItem>();
                        foreach (var media in orderMedias)
                            order.MediaItems.Add(new MediaItem
                            {
                                Id = media.Id,
                                Url = await _unifiedMediaService.GetUrlBySystemPathAsync(media.SystemPath),
                                AltText = media.AltText ?? string.Empty,
                                Caption = media.Caption ?? string.Empty,
                                DisplayOrder = media.DisplayOrder,
                                OrderId = media.OrderId,
                                OrderTrackId = media.OrderTrackId,
                                OrderPackageId = media.OrderPackageId
                            });
                    }
                }
            }

            // The method returns either the empty instance or the enriched page.
            return gridData;
        }
    }

}
