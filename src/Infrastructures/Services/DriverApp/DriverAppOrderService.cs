/*
 * Serves the driver app's order screens and the driver's status updates. The read paths (Search,
 * SearchActiveOrders, GetById) build an EF query limited to the calling driver, then either page
 * it through ToSmartTableResultAsync or take one row. They then fill display fields in memory from
 * batched lookups: ward full addresses, location coordinates, user names, media URLs and
 * pickup-collect prompts. The write paths (Pickup, PickupFail, Delivery, DeliveryFail, Return,
 * ReturnFail) share one sequence: input check, ownership check on PicId, transition check in
 * ValidateUpdateStatus, agency lookup, a Dapper stored-procedure call reporting through output
 * parameters, then ledger events and media saving on success. ReorderOrders writes the
 * DisplayOrder that SearchActiveOrders sorts by.
 */
#region

using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Orders;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

#endregion

namespace Soldevel.BackEnd.Infrastructures.Services.DriverApp;

/// <summary>
/// Every public method receives the acting driver's user id, as userId or as model.UpdatedBy, and
/// uses it to limit which orders the driver can read or change.
/// </summary>
public class DriverAppOrderService : IDriverAppOrderService
{
    /// <summary>
    /// Operational order rows carrying PicId, PickedupById, DeliveredById, Status, PhysicalStatus
    /// and DisplayOrder; every query in this class starts here and ReorderOrders saves through it.
    /// </summary>
    private readonly IRepository<OrderOps> _orderOpsRepository;
    private readonly IRepository<OrderFin> _orderFinRepository;
    /// <summary>
    /// Read only to fetch the order Code that is passed along when track media is saved after a
    /// status update.
    /// </summary>
    private readonly IRepository<Order> _orderRepository;
    /// <summary>
    /// Turns ward ids into FullAddressItem entries whose FullAddress and CityName feed the address
    /// text and route name.
    /// </summary>
    private readonly ILocationService _locationService;
    private readonly IUserService _userService;
    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly IOrderTrackService _orderTrackService;
    /// <summary>
    /// Runs the status-update stored procedures through Dapper, next to the EF repositories used
    /// for reads.
    /// </summary>
    private readonly IDbConnection _dbConnection;
    /// <summary>
    /// Provides pickup-collect prompts and checks, records amounts collected at pickup and receives
    /// wallet events after successful status changes.
    /// </summary>
    private readonly Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseLedgerService _franchiseLedger;
    /// <summary>
    /// Media rows read to list an order's photos; Search filters them by uploader, the other read
    /// paths take all of an order's media.
    /// </summary>
    private readonly IRepository<Media> _mediaRepository;
    /// <summary>
    /// Track rows looked up by the OrderTrackId stored on media, so media can be grouped with their
    /// track's action.
    /// </summary>
    private readonly IRepository<OrderTrack> _orderTrackRepository;
    /// <summary>
    /// Used only in Search to turn stored user names into full names in one query.
    /// </summary>
    private readonly UserManager<User> _userManager;
    /// <summary>
    /// Location rows loaded by id to give order addresses their coordinates.
    /// </summary>
    private readonly IRepository<Location> _locationRepository;
    public DriverAppOrderService(
        ILocationService locationService,
        IUserService userService,
        IRepository<OrderOps> orderOpsRepository,
        IRepository<OrderFin> orderFinRepository,
        IOrderTrackService orderTrackService,
        IRepository<Order> orderRepository,
        IUnifiedMediaService unifiedMediaService,
        IDbConnection dbConnection,
        IRepository<Media> mediaRepository,
        IRepository<OrderTrack> orderTrackRepository,
        UserManager<User> userManager,
        IRepository<Location> locationRepository,
        Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseLedgerService franchiseLedger)
    {
        _franchiseLedger = franchiseLedger;
        _locationRepository = locationRepository;
        _orderTrackRepository = orderTrackRepository;
        _orderOpsRepository = orderOpsRepository;
        _orderFinRepository = orderFinRepository;
        _orderRepository = orderRepository;
        _locationService = locationService;
        _userService = userService;
        _unifiedMediaService = unifiedMediaService;
        _orderTrackService = orderTrackService;
        _dbConnection = dbConnection;
        _mediaRepository = mediaRepository;
        _userManager = userManager;
    }

    /// <summary>
    /// Pages the driver's order history: orders the driver picked up or delivered, optionally
    /// narrowed by keyword and by a pickup or delivery date range. It then fills full names, sender
    /// and receiver details, a package summary and media URLs for the returned page only. A null
    /// param returns an empty result without touching the database.
    /// </summary>
    public async Task<SmartTableResult<DriverOrderHistoryItem>> Search(SmartTableParam param, int userId)
    {
        var gridData = new SmartTableResult<DriverOrderHistoryItem>();

        // The base scope matches the driver in either role; the date-type branch below can narrow
        // it to a single role.
        var query = _orderOpsRepository.Query()
            .Where(o => o.PickedupById == userId || o.DeliveredById == userId);

        // This early return also protects the param.Sort assignment below, which dereferences
        // param without a null check.
        if (param == null)
        {
            return gridData;
        }

        if (param?.Search?.PredicateObject != null)
        {
            // Keyword for Order.Code or sender/receiver phone numbers
            string keyword = param.Search.PredicateObject.Keyword;
            // Trimming first means a keyword of only spaces adds no filter at all.
            keyword = keyword?.Trim();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // Matches a substring of the order code or of either phone number on any of the
                // order's addresses; for example keyword "123" matches code "AB1234". The null
                // checks keep Contains off empty phone columns.
                query = query.Where(x => x.Order.Code.Contains(keyword)
                    || x.Order.Addresses.Any(a => (a.PhoneNumber1 != null && a.PhoneNumber1.Contains(keyword))
                        || (a.PhoneNumber2 != null && a.PhoneNumber2.Contains(keyword))));
            }

            // DateFilterType (Default is "pickup") & Date Range
            string dateFilterType = param.Search.PredicateObject.DateFilterType ?? "pickup"; // "pickup" or "delivery"
            // The comparison is exact and case-sensitive, so only "delivery" picks this branch;
            // null (mapped to "pickup"), "Delivery" or any other text falls to the pickup branch.
            if (dateFilterType == "delivery")
            {
                // Delivery mode keeps only orders this driver delivered, and the dates below
                // compare against OrderTimeTrack.DeliveryDate.
                query = query.Where(x => x.DeliveredById == userId);

                if (param.Search.PredicateObject.DateFrom != null)
                {
                    // DateFrom is shifted to the server's local zone before
                    // DateTimeHelper.StartOfDay works on its DateTime, so the bound is computed
                    // from the local calendar day, not the UTC one.
                    var dateFrom = ((DateTimeOffset)param.Search.PredicateObject.DateFrom).ToLocalTime();
                    dateFrom = DateTimeHelper.StartOfDay(dateFrom.DateTime);
                    query = query.Where(x => x.Order.OrderTimeTrack.DeliveryDate >= dateFrom);
                }

                if (param.Search.PredicateObject.DateTo != null)
                {
                    var dateTo = ((DateTimeOffset)param.Search.PredicateObject.DateTo).ToLocalTime();
                    // The upper bound goes through DateTimeHelper.EndOfDay, so a DateTo on any day
                    // is meant to include orders timed later on that same local day.
                    dateTo = DateTimeHelper.EndOfDay(dateTo.DateTime);
                    query = query.Where(x => x.Order.OrderTimeTrack.DeliveryDate <= dateTo);
                }
            }
            else
            {
                // When a predicate object is present and the type is not delivery, the list
                // narrows to orders the driver picked up even if no dates are given; only a
                // request without a predicate object keeps both roles.
                query = query.Where(x => x.PickedupById == userId);

                if (param.Search.PredicateObject.DateFrom != null)
                {
                    // Same local-day conversion as the delivery branch, but applied to
                    // OrderTimeTrack.PickupTime.
                    var dateFrom = ((DateTimeOffset)param.Search.PredicateObject.DateFrom).ToLocalTime();
                    dateFrom = DateTimeHelper.StartOfDay(dateFrom.DateTime);
                    query = query.Where(x => x.Order.OrderTimeTrack.PickupTime >= dateFrom);
                }

                if (param.Search.PredicateObject.DateTo != null)
                {
                    var dateTo = ((DateTimeOffset)param.Search.PredicateObject.DateTo).ToLocalTime();
                    dateTo = DateTimeHelper.EndOfDay(dateTo.DateTime);
                    query = query.Where(x => x.Order.OrderTimeTrack.PickupTime <= dateTo);
                }
            }
        }

        // Default Sort by CreatedTime, by the filtered date when a date range is given
        param.Sort = new Sort { Predicate = "CreatedTime", Reverse = true };
        // Any client-supplied sort is replaced. Without dates the list is newest CreatedTime
        // first; with either date it sorts descending on the filtered column, e.g. DateFrom set
        // and type null gives Order.OrderTimeTrack.PickupTime descending.
        if (param?.Search?.PredicateObject != null
            && (param.Search.PredicateObject.DateFrom != null || param.Search.PredicateObject.DateTo != null))
        {
            string dfType = param.Search.PredicateObject.DateFilterType ?? "pickup";
            if (dfType == "delivery")
            {
                param.Sort = new Sort { Predicate = "Order.OrderTimeTrack.DeliveryDate", Reverse = true };
            }
            else
            {
                param.Sort = new Sort { Predicate = "Order.OrderTimeTrack.PickupTime", Reverse = true };
            }
        }

        // The includes load the navigation data that ToDriverOrderHistoryItem reads; filtering,
        // sorting and paging happen inside ToSmartTableResultAsync before the projection.
        gridData = await query
            .Include(o => o.Order.OrderFin)
            .Include(o => o.Order.Addresses)
            .Include(o => o.Order.Packages)
            .Include(o => o.Order.OrderTimeTrack)
            .ToSmartTableResultAsync(param, x => x.ToDriverOrderHistoryItem());

        // All lookups below cover only the current page, and an empty page skips them entirely.
        if (gridData.Items.Any())
        {
            // These ids limit the media query to the page, and that query also requires CreatedBy
            // to equal the driver, so history shows only photos this driver uploaded.
            var orderIds = gridData.Items.Select(x => x.OrderId).ToList();

            var allAddresses = gridData.Items.Where(i => i.Addresses != null).SelectMany(i => i.Addresses).ToList();
            // Ward id 0 or less means no ward; duplicates are removed so each ward is resolved
            // once for the whole page.
            var wardIds = allAddresses.Where(a => a.WardId > 0).Select(a => a.WardId).Distinct().ToList();

            // Addresses for ALL orders in list
            List<FullAddressItem> fullAddresss = await _locationService.GetFullAddress(wardIds, 3);

            // User names fetched INSIDE "has results" block (single users query)
            var allUserNames = gridData.Items.Where(x => !string.IsNullOrEmpty(x.PickedupByUserName)).Select(x => x.PickedupByUserName)
                .Union(gridData.Items.Where(x => !string.IsNullOrEmpty(x.DeliveredByUserName)).Select(x => x.DeliveredByUserName)).Distinct().ToList();

            // Starts empty so that, when no item has a user name, the loop's TryGetValue calls
            // simply miss and the full-name fields stay as mapped.
            Dictionary<string, string> userLookup = new Dictionary<string, string>();

            if (allUserNames.Any())
            {
                // One query maps UserName to FullName; a user with a null FullName maps to an
                // empty string, so that user's display name is set to empty rather than left
                // unset.
                userLookup = await _userManager.Users
                    .Where(u => allUserNames.Contains(u.UserName))
                    .ToDictionaryAsync(u => u.UserName, u => u.FullName ?? "");
            }

            // Fetch Medias uploaded by this driver INSIDE "has results" block
            var medias = await _mediaRepository.Query()
                .Where(m => orderIds.Contains(m.OrderId) && m.CreatedBy == userId)
                .Select(m => new { m.OrderId, m.SystemPath })
                .ToListAsync();

            // Map values inside loop (need >1 property per order item)
            foreach (var order in gridData.Items)
            {
                // 1. Resolve FullName from UserName fields
                if (!string.IsNullOrEmpty(order.PickedupByUserName) && userLookup.TryGetValue(order.PickedupByUserName, out var pickFullName))
                {
                    // The full-name fields are written only on a hit; an unknown user name leaves
                    // whatever the mapping produced.
                    order.PickedupByFullName = pickFullName;
                }
                if (!string.IsNullOrEmpty(order.DeliveredByUserName) && userLookup.TryGetValue(order.DeliveredByUserName, out var delFullName))
                {
                    order.DeliveredByFullName = delFullName;
                }

                // 2. Map Sender and Receiver Name/Phone/FullAddress
                var senderAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Sender);
                // Only the first Sender address is used if an order has several; an order with
                // none keeps its mapped sender fields.
                if (senderAddress != null)
                {
                    order.SenderName = senderAddress.Name;
                    // PhoneNumber2 is the fallback when PhoneNumber1 is null or empty; it may
                    // itself be null.
                    order.SenderPhone = string.IsNullOrEmpty(senderAddress.PhoneNumber1) ? senderAddress.PhoneNumber2 : senderAddress.PhoneNumber1;
                    // With a resolved ward the text becomes "Address1, FullAddress", e.g. "12 Main
                    // St" plus "Ward 1, District 2, City" gives "12 Main St, Ward 1, District 2,
                    // City"; an unresolved ward or WardId 0 leaves Address1 alone.
                    if (senderAddress.WardId > 0)
                    {
                        var fullAdd = fullAddresss.FirstOrDefault(f => f.Id == senderAddress.WardId);
                        if (fullAdd != null)
                        {
                            order.SenderAddress = $"{senderAddress.Address1}, {fullAdd.FullAddress}";
                        }
                        else
                        {
                            order.SenderAddress = senderAddress.Address1;
                        }
                    }
                    else
                    {
                        order.SenderAddress = senderAddress.Address1;
                    }
                }

                // The receiver is handled with exactly the same first-match, phone-fallback and
                // address-composition rules as the sender.
                var receiverAddress = order.Addresses?.FirstOrDefault(a => a.AddressType == AddressType.Receiver);
                if (receiverAddress != null)
                {
                    order.ReceiverName = receiverAddress.Name;
                    order.ReceiverPhone = string.IsNullOrEmpty(receiverAddress.PhoneNumber1) ? receiverAddress.PhoneNumber2 : receiverAddress.PhoneNumber1;
                    if (receiverAddress.WardId > 0)
                    {
                        var fullAdd = fullAddresss.FirstOrDefault(f => f.Id == receiverAddress.WardId);
                        if (fullAdd != null)
                        {
                            order.ReceiverAddress = $"{receiverAddress.Address1}, {fullAdd.FullAddress}";
                        }
                        else
                        {
                            order.ReceiverAddress = receiverAddress.Address1;
                        }
                    }
                    else
                    {
                        order.ReceiverAddress = receiverAddress.Address1;
                    }
                }

                // 3. Aggregate Package Metrics
                if (order.Packages != null && order.Packages.Any())
                {
                    // Both package fields are set only when packages exist; an order without
                    // packages keeps the values from ToDriverOrderHistoryItem.
                    order.TotalPackages = order.Packages.Count;
                    // Blank names are dropped before joining, so names "Box", "" and "Bag" give
                    // PackageContent "Box, Bag" while TotalPackages is still 3.
                    var packageNames = order.Packages.Select(p => p.Name).Where(n => !string.IsNullOrEmpty(n));
                    order.PackageContent = string.Join(", ", packageNames);
                }

                // 4. Map Medias for this Order item from joined list
                var orderMedias = medias.Where(m => m.OrderId == order.OrderId).Select(m => m.SystemPath).ToList();
                if (orderMedias.Any())
                {
                    // The URL service is called once per order that has media; orders without the
                    // driver's media keep MediaUrls as mapped.
                    order.MediaUrls = await _unifiedMediaService.GetUrlsBySystemPathsAsync(orderMedias);
                }
            }
        }

        return gridData;
    }
    /// <summary>
    /// Lists the orders currently assigned to the driver through PicId that pass
    /// DriverActiveOrderFilter.IsActive, optionally filtered by order-code keyword and status
    /// group, sorted by DisplayOrder ascending. The page is then enriched with full addresses, a
    /// route name, coordinates, sale user names, media and pickup-collect prompts.
    /// </summary>
    public async Task<SmartTableResult<OpsOrderItem>> SearchActiveOrders(SmartTableParam param, int userId)
    {
        var gridData = new SmartTableResult<OpsOrderItem>();

        // Assignment here is PicId, unlike Search, which matches the pickup or delivery person
        // fields.
        var query = _orderOpsRepository.Query()
            .Where(o => o.PicId == userId);

        // Apply the shared driver active filter — only the orders still in
        // flight that the driver can act on.
        query = query.Where(DriverActiveOrderFilter.IsActive);

        // A null param returns an empty result, which also keeps the later param.Sort assignment
        // from running on null.
        if (param == null)
        {
            return gridData;
        }

        // Search by order code (keyword) and/or by status group (OPTIONAL).
        // A missing or unknown group means an all-inclusive search.
        if (param?.Search?.PredicateObject != null)
        {
            string keyword = param.Search.PredicateObject.Keyword;
            keyword = keyword?.Trim();
            if (!string.IsNullOrWhiteSpace(keyword))
            {
                // The keyword matches only the order code here; phone numbers are not searched on
                // this screen.
                query = query.Where(x => x.Order.Code.Contains(keyword));
            }

            string group = param.Search.PredicateObject.Group;
            // A null group adds no filter, and a group for which ForGroup returns null is also
            // skipped, so the search stays all-inclusive.
            if (group != null)
            {
                var groupPredicate = DriverActiveOrderFilter.ForGroup(group);
                if (groupPredicate != null)
                {
                    query = query.Where(groupPredicate);
                }
            }
        }

        // The client's sort is always replaced by DisplayOrder ascending, which is the value
        // ReorderOrders writes, so the driver's manual order drives this list.
        param.Sort = new Sort
        {
            Predicate = "DisplayOrder",
            Reverse = false
        };

        gridData = await query
            .Include(o => o.Order.OrderFin)
            .Include(o => o.Order.Addresses)
            .Include(o => o.Order.Packages)
            .Include(o => o.Order.OrderTimeTrack)
            .ToSmartTableResultAsync(param, x => x.ToOpsOrderItem());

        // Enrichment runs only for the current page; an empty page returns without extra queries.
        if (gridData.Items.Any())
        {
            // Get List Address
            var addresses = gridData.Items.SelectMany(i => i.Addresses).ToList();
            // Positive, distinct ward ids only, resolved in one call for every address on the
            // page.
            var wardIds = addresses.Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            var fullAddresss = await _locationService.GetFullAddress(wardIds, 3);

            // Fetch coordinates of the address locations
            var coordLocationIds = OrderCoordHelper.CollectCoordLocationIds(addresses);
            // The location query is skipped when no address has a coordinate location id, and the
            // lookup is then built from an empty list.
            var locations = coordLocationIds.Any()
                ? await _locationRepository.Query().Where(l => coordLocationIds.Contains(l.Id)).ToListAsync()
                : new List<Location>();
            // The lookup is built once for the page; FillAddressCoord reads it for each address
            // inside the loop.
            var coordLookup = OrderCoordHelper.BuildCoordLookup(locations);

            // Query Sale users
            var saleIds = gridData.Items.Select(i => i.SaleId).ToList();
            var saleItems = new List<StaffItem>();

            // One batched user lookup for the page; the id list is not deduplicated, and orders
            // with SaleId 0 or less are skipped later in the loop.
            if (saleIds != null && saleIds.Any())
            {
                saleItems = await _userService.GetByListIdAsync(saleIds);
            }

            // Fetch Medias grouped by order
            var medias = await LoadMediasByOrderAsync(gridData.Items.Select(i => i.Id).ToList());

            // Update results
            foreach (var order in gridData.Items)
            {
                // Orders without media have no key in the dictionary and keep Medias as mapped.
                if (medias.TryGetValue(order.Id, out var orderMedias))
                {
                    order.Medias = orderMedias;
                }

                // Update Sale Name
                if (order.SaleId > 0)
                {
                    // The sale user name is set only when a matching staff item with a positive Id
                    // is found.
                    var sale = saleItems.FirstOrDefault(s => s.Id == order.SaleId);
                    if (sale != null && sale.Id > 0)
                    {
                        order.SaleUserName = sale.UserName;
                    }
                }

                // Update Address
                int i = 1;
                foreach (var address in order.Addresses)
                {
                    if (address.WardId > 0)
                    {
                        var fullAdd = fullAddresss.FirstOrDefault(f => f.Id == address.WardId);
                        if (fullAdd != null && fullAdd.Id > 0)
                        {
                            address.FullAddress = address.Address1 + ", " + fullAdd.FullAddress;
                            if (i == 1)
                                order.RouteName += fullAdd.CityName;
                            else
                                order.RouteName += $" - {fullAdd.CityName}";

                            i++;
                        }
                    }

                    // Coordinates are filled for every address, whether or not its ward was
                    // resolved.
                    OrderCoordHelper.FillAddressCoord(address, coordLookup);
                }
            }

            // Runs after the loop on the whole page, so the agency lookup and the prompt request
            // happen once rather than per order.
            await FillPickupCollectAsync(gridData.Items, userId);
        }

        return gridData;
    }

    /// <summary>
    /// Fills the pickup-collect (thu hộ tại điểm nhận) prompt for orders the
    /// driver is picking up, using the prompts of the driver's agency.
    /// </summary>
    private async Task FillPickupCollectAsync(IEnumerable<OpsOrderItem> items, int userId)
    {
        // The property pattern skips items with a null OrderOps as well as those not in PickingUp,
        // so only orders being picked up get prompts.
        var picking = items.Where(i => i.OrderOps is { PhysicalStatus: OrderPhysicalStatus.PickingUp }).ToList();
        // Returning here avoids the agency lookup and the ledger call when nothing on the page is
        // being picked up.
        if (picking.Count == 0)
        {
            return;
        }

        // Prompts are requested for the driver's own agency and come back keyed by order id.
        int agencyId = await _userService.GetAgencyIdByIdAsync(userId);
        var prompts = await _franchiseLedger.GetPickupCollectPromptsAsync(
            picking.Select(i => i.Id).ToList(), agencyId);

        foreach (var item in picking)
        {
            // Orders without a prompt keep the collect fields exactly as the mapping set them.
            if (prompts.TryGetValue(item.Id, out var prompt))
            {
                item.RequiresCollectedAmount = prompt.Required;
                item.SuggestedCollectedAmount = prompt.Suggested;
                item.MaxCollectedAmount = prompt.Max;
                item.PickupCollectNote = prompt.Note;
            }
        }
    }

    /// <summary>
    /// Loads one order assigned to the driver and enriches it in the same way SearchActiveOrders
    /// enriches a page, using single-order calls for sale, media and prompts. When the order does
    /// not exist or belongs to another driver it returns a new empty OpsOrderItem instead of null.
    /// </summary>
    public async Task<OpsOrderItem> GetById(int id, int userId)
    {
        var order = new OpsOrderItem();

        // Requiring PicId means another driver's order id reads exactly like a missing order.
        var query = _orderOpsRepository.Query()
            .Where(o => o.PicId == userId && o.Id == id);

        order = await query
            .Include(o => o.Order.OrderFin)
            .Include(o => o.Order.Addresses)
            .Include(o => o.Order.Packages)
            .Include(o => o.Order.OrderTimeTrack)
            .Select(o => o.ToOpsOrderItem())
            .FirstOrDefaultAsync();

        // A null from FirstOrDefaultAsync or a non-positive Id sends control to the else branch,
        // which returns an empty item.
        if (order != null && order.Id > 0)
        {
            // Get List Address
            var addresses = order.Addresses;
            // Positive, distinct ward ids of this order's addresses, resolved in one call.
            var wardIds = addresses.Where(a => a.WardId > 0)
                .Select(a => a.WardId)
                .Distinct()
                .ToList();

            var fullAddresss = await _locationService.GetFullAddress(wardIds, 3);

            // Fetch coordinates of the address locations
            var coordLocationIds = OrderCoordHelper.CollectCoordLocationIds(addresses);
            // Skips the location query when no address has a coordinate location id.
            var locations = coordLocationIds.Any()
                ? await _locationRepository.Query().Where(l => coordLocationIds.Contains(l.Id)).ToListAsync()
                : new List<Location>();
            var coordLookup = OrderCoordHelper.BuildCoordLookup(locations);

            // Update Sale Name
            var saleId = order.SaleId;
            // A single user lookup replaces the batched one used for a page.
            if (order.SaleId > 0)
            {
                var sale = await _userService.GetByIdAsync(saleId);
                if (sale != null && sale.Id > 0)
                {
                    order.SaleUserName = sale.UserName;
                }
            }

            // Update Address
            int i = 1;
            foreach (var address in order.Addresses)
            {
                if (address.WardId > 0)
                {
                    var fullAdd = fullAddresss.FirstOrDefault(f => f.Id == address.WardId);
                    if (fullAdd != null && fullAdd.Id > 0)
                    {
                        address.FullAddress = address.Address1 + ", " + fullAdd.FullAddress;
                        if (i == 1)
                            order.RouteName += fullAdd.CityName;
                        else
                            order.RouteName += $" - {fullAdd.CityName}";

                        i++;
                    }
                }

                // Coordinates are filled for every address, resolved ward or not.
                OrderCoordHelper.FillAddressCoord(address, coordLookup);
            }

            // Reuses the batched loader with a one-item list, so the result is keyed by this
            // order's id.
            var medias = await LoadMediasByOrderAsync(new List<int> { order.Id });

            if (medias.TryGetValue(order.Id, out var orderMedias))
            {
                order.Medias = orderMedias;
            }

            // Wrapping the order in an array reuses the page helper; it only sets prompt fields if
            // the order is in PickingUp.
            await FillPickupCollectAsync(new[] { order }, userId);
        }
        else
        {
            // Replaces a null result so callers never receive null.
            order = new OpsOrderItem();
        }

        return order;
    }

    /// <summary>
    /// Helper shared method to fetch media records with their respective order tracks from database.
    /// </summary>
    private async Task<Dictionary<int, List<OrderMediaItem>>> LoadMediasByOrderAsync(List<int> orderIds)
    {
        // Null or empty input returns an empty dictionary without any query.
        if (orderIds == null || !orderIds.Any())
        {
            return new Dictionary<int, List<OrderMediaItem>>();
        }

        // Media come ordered by CreatedTime then DisplayOrder, and this order is the one
        // GroupByOrder receives.
        var medias = await _mediaRepository.Query()
            .Where(m => orderIds.Contains(m.OrderId))
            .OrderBy(m => m.CreatedTime)
            .ThenBy(m => m.DisplayOrder)
            .ToListAsync();

        // No media means no track or URL lookups are made.
        if (!medias.Any())
        {
            return new Dictionary<int, List<OrderMediaItem>>();
        }

        // Distinct track ids let one query fetch every track referenced by these media.
        var trackIds = medias.Select(m => m.OrderTrackId).Distinct().ToList();

        // Fetch tracks to resolve Action type codes properly
        var tracks = await _orderTrackRepository.Query()
            .Where(t => trackIds.Contains(t.Id))
            .ToListAsync();

        var systemPaths = medias.Select(m => m.SystemPath).ToList();
        // All system paths are turned into URLs in one batched call rather than one per media
        // item.
        var appUrls = await _unifiedMediaService.GetUrlsBySystemPathsAsync(systemPaths);

        // GroupByOrder combines the media, their tracks and the URLs into lists keyed by order id;
        // callers look keys up with TryGetValue, so orders without media need no entry.
        return DriverOrderMediaMapper.GroupByOrder(medias, tracks, appUrls);
    }

    /// <summary>
    /// Marks an order picked up. It checks input, ownership, the transition to
    /// Shipping/SuccessPickup, the agency and the amount collected at pickup, and only then runs
    /// SP_UpdateOrderPickup. On success it records the collected amount, raises the Pickup wallet
    /// event and saves any uploaded media against the new track id.
    /// </summary>
    public async Task<OrderTrackResult> Pickup(DriverAppPickupModel model)
    {
        var result = new OrderTrackResult();

        // Incomplete input is rejected with a fixed failure message before any database access.
        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            // Check existence and authorization for the order
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            // Because the lookup also requires PicId, an order assigned to someone else gets the
            // same not-found result as a missing one.
            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // Validate state transition
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.Shipping, OrderPhysicalStatus.SuccessPickup);
            // Shipping is allowed from status Processing or PickupFail with physical PickingUp or
            // PickupFail, so a pickup can succeed after earlier failed attempts.
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A driver whose agency id is 0 or less is stopped before the procedure; the same
            // agency id goes to the procedure, the collect check and the ledger.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Pickup-collect (thu hộ tại điểm nhận): check the amount the
            // driver collected at pickup before the order is updated.
            var collect = await _franchiseLedger.CheckCollectedAtPickupAsync(
                model.Id, agencyId, model.CollectedAmount, requireWhenPrompted: true);
            // The collect check runs before the procedure, so a rejected amount leaves the order's
            // status untouched and its error text becomes the result message.
            if (collect.Error != null)
            {
                result.Result = Result.Fail;
                result.Message = collect.Error;
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderPickup
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            // The procedure reports its outcome only through these three output parameters; the
            // new track id later links the uploaded media to this status change.
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            // Dapper fills the output parameters once the call completes, so they are read only
            // after this line.
            await _dbConnection.ExecuteAsync("SP_UpdateOrderPickup", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            // The integer from the procedure is cast straight to Result, so the procedure's codes
            // must line up with the enum values.
            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            if (result.Result == Result.Success)
            {
                // The collected amount is recorded only when the check returned one; the pattern
                // unwraps the nullable amount.
                if (collect.Amount is { } collected)
                {
                    await _franchiseLedger.RecordCollectedAtPickupAsync(model.Id, collected);
                }

                // The ledger event is raised after the procedure succeeds and before media saving,
                // so a later media failure does not undo it.
                await _franchiseLedger.OnOrderEventAsync(
                    model.Id, WalletEventType.Pickup,
                    model.UpdatedBy, model.UpdatedByUserName, agencyId);
            }

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                // The order row is read only for its Code; if it is missing, media saving is
                // skipped and the success result stands.
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    // Only the first failing media item's message is reported.
                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    if (failedMedia != null)
                    {
                        // The procedure's status change is already applied at this point; the
                        // result becomes FailAndReload with the media error.
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including one from the ledger calls after a successful procedure,
            // becomes FailAndReload carrying the exception message.
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Records a failed pickup through SP_UpdateOrderPickupFail with the driver's reason. It
    /// follows Pickup's sequence but has no collect check and raises no ledger event.
    /// </summary>
    public async Task<OrderTrackResult> PickupFail(DriverAppFailModel model)
    {
        var result = new OrderTrackResult();

        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // Allowed from Processing or PickupFail with physical PickingUp or PickupFail, so
            // repeated failed attempts are accepted.
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.PickupFail, OrderPhysicalStatus.PickupFail);
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A non-positive agency id stops the update before the procedure runs.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderPickupFail
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            // A null reason is sent as an empty string.
            parameters.Add("@Reason", model.Reason ?? "");
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            await _dbConnection.ExecuteAsync("SP_UpdateOrderPickupFail", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            // The procedure's integer result is cast to Result; media are saved only when it
            // equals Success.
            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    // A media failure turns the result into FailAndReload while the status change
                    // made by the procedure stays.
                    if (failedMedia != null)
                    {
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Marks an order delivered through SP_UpdateOrderDelivery, then raises the Delivered wallet
    /// event and saves media on success, following Pickup's sequence without the collect check.
    /// </summary>
    public async Task<OrderTrackResult> Delivery(DriverAppDeliveryModel model)
    {
        var result = new OrderTrackResult();

        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // SuccessDeliver is allowed from Shipping or DeliveredFail with physical Delivering or
            // DeliveredFail, so a delivery can succeed after an earlier failed attempt.
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.SuccessDeliver, OrderPhysicalStatus.SuccessDeliver);
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A non-positive agency id stops the update before the procedure runs.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderDelivery
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            await _dbConnection.ExecuteAsync("SP_UpdateOrderDelivery", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            if (result.Result == Result.Success)
            {
                // The Delivered event is raised only after a successful procedure, before media
                // are saved.
                await _franchiseLedger.OnOrderEventAsync(
                    model.Id, WalletEventType.Delivered,
                    model.UpdatedBy, model.UpdatedByUserName, agencyId);
            }

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    // A media failure turns the result into FailAndReload; the delivery and the
                    // ledger event already recorded stay in place.
                    if (failedMedia != null)
                    {
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Records a failed delivery through SP_UpdateOrderDeliveryFail with the reason and a track
    /// action type; it raises no ledger event.
    /// </summary>
    public async Task<OrderTrackResult> DeliveryFail(DriverAppFailModel model)
    {
        var result = new OrderTrackResult();

        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // Same allowed states as a successful delivery: Shipping or DeliveredFail with
            // physical Delivering or DeliveredFail.
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.DeliveredFail, OrderPhysicalStatus.DeliveredFail);
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A non-positive agency id stops the update before the procedure runs.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderDeliveryFail
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Reason", model.Reason ?? "");
            // This is the only procedure call in the class that passes a track action type, here
            // the DeliveredFail action.
            parameters.Add("@TrackActionType", (int)OrderActionType.DeliveredFail);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            await _dbConnection.ExecuteAsync("SP_UpdateOrderDeliveryFail", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    // A media failure turns the result into FailAndReload while the
                    // failed-delivery status stays recorded.
                    if (failedMedia != null)
                    {
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Moves an order into Returning through SP_UpdateOrderReturn, then raises the ReturnPicked
    /// wallet event and saves media on success.
    /// </summary>
    public async Task<OrderTrackResult> Return(DriverAppReturnModel model)
    {
        var result = new OrderTrackResult();

        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // Returning is allowed only from ReturnedFail or ReturningFail with physical
            // ReturnPending or ReturnFail; every other state is rejected with the current statuses
            // in the message.
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.Returning, OrderPhysicalStatus.Returning);
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A non-positive agency id stops the update before the procedure runs.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderReturn
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            await _dbConnection.ExecuteAsync("SP_UpdateOrderReturn", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            if (result.Result == Result.Success)
            {
                // ReturnPicked is raised after a successful procedure and before media are saved.
                await _franchiseLedger.OnOrderEventAsync(
                    model.Id, WalletEventType.ReturnPicked,
                    model.UpdatedBy, model.UpdatedByUserName, agencyId);
            }

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    if (failedMedia != null)
                    {
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Records a failed return through SP_UpdateOrderReturnFail with the reason; it raises no
    /// ledger event.
    /// </summary>
    public async Task<OrderTrackResult> ReturnFail(DriverAppFailModel model)
    {
        var result = new OrderTrackResult();

        if (model.Id <= 0 || model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
        {
            result.Result = Result.Fail;
            result.Message = "Thông tin đầu vào không hợp lệ";
            return result;
        }

        try
        {
            var order = await _orderOpsRepository.Query()
                .FirstOrDefaultAsync(c => c.Id == model.Id && c.PicId == model.UpdatedBy);

            if (order == null || order.Id <= 0)
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng yêu cầu";
                return result;
            }

            // Uses the same allowed states as Return: ReturnedFail or ReturningFail with
            // ReturnPending or ReturnFail.
            bool isValid = ValidateUpdateStatus(order.Status, order.PhysicalStatus,
                OrderStatus.ReturningFail, OrderPhysicalStatus.ReturnFail);
            if (!isValid)
            {
                result.Result = Result.Fail;
                result.Message = $"Trạng thái cập nhật không hợp lệ, trạng thái hiện tại đang là {order.Status.GetDescription()} và {order.PhysicalStatus.GetDescription()}";
                return result;
            }

            // Get agency ID for sub table tracking
            int agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
            // A non-positive agency id stops the update before the procedure runs.
            if (agencyId <= 0)
            {
                result.Result = Result.Fail;
                result.Message = $"Không xác định được đại lý của người dùng";
                return result;
            }

            // Call Stored Procedure SP_UpdateOrderReturnFail
            var parameters = new DynamicParameters();
            parameters.Add("@OrderId", model.Id);
            parameters.Add("@PicId", model.UpdatedBy);
            parameters.Add("@PicUserName", model.UpdatedByUserName);
            parameters.Add("@AgencyId", agencyId);
            // A null reason is sent as an empty string.
            parameters.Add("@Reason", model.Reason ?? "");
            parameters.Add("@Result", dbType: DbType.Int32, direction: ParameterDirection.Output);
            parameters.Add("@Message", dbType: DbType.String, direction: ParameterDirection.Output, size: 500);
            parameters.Add("@OrderTrackId", dbType: DbType.Guid, direction: ParameterDirection.Output);

            await _dbConnection.ExecuteAsync("SP_UpdateOrderReturnFail", parameters, commandType: CommandType.StoredProcedure);

            int spResult = parameters.Get<int>("@Result");
            string spMessage = parameters.Get<string>("@Message");
            Guid spTrackId = parameters.Get<Guid>("@OrderTrackId");

            result.Result = (Result)spResult;
            result.Message = spMessage;
            result.Id = spTrackId;

            // Save uploaded images if SP was successful
            if (result.Result == Result.Success && model.MediaList != null && model.MediaList.Any())
            {
                var orderInfo = await _orderRepository.Query().FirstOrDefaultAsync(c => c.Id == model.Id);
                if (orderInfo != null)
                {
                    var mediaResults = await _unifiedMediaService.SaveOrderTrackMediaAsync(
                        model.MediaList, result.Id, model.Id, orderInfo.Code, model.UpdatedBy, model.UpdatedByUserName);

                    var failedMedia = mediaResults.FirstOrDefault(r => r.Result != Result.Success);
                    // A media failure turns the result into FailAndReload while the return-fail
                    // status stays.
                    if (failedMedia != null)
                    {
                        result.Result = Result.FailAndReload;
                        result.Message = $"Lỗi lưu ảnh: {failedMedia.Message}";
                        return result;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Stores the driver's manual ordering by writing each item's DisplayOrder onto the matching
    /// OrderOps row. SearchActiveOrders then sorts on it ascending. The result starts as Success
    /// and changes only on empty input, no matching orders or an exception.
    /// </summary>
    public async Task<BaseResult> ReorderOrders(ReorderModel model, int userId)
    {
        var result = new BaseResult { Result = Result.Success };

        // A null or empty item list fails before any query.
        if (model.Items == null || !model.Items.Any())
        {
            result.Result = Result.Fail;
            result.Message = "Danh sách sắp xếp không được để trống";
            return result;
        }

        try
        {
            var orderIds = model.Items.Select(i => i.OrderId).ToList();
            // Only orders assigned to this driver and not deleted are loaded; ids of other
            // drivers' or deleted orders are silently ignored.
            var orders = await _orderOpsRepository.Query()
                .Where(o => orderIds.Contains(o.Id) && o.PicId == userId && !o.IsDeleted)
                .ToListAsync();

            // The call fails only when none of the ids match; a partial match still succeeds and
            // updates just the matched orders.
            if (!orders.Any())
            {
                result.Result = Result.Fail;
                result.Message = "Không tìm thấy đơn hàng nào để sắp xếp";
                return result;
            }

            // Cập nhật sắp xếp độc lập theo từng OrderId
            foreach (var item in model.Items)
            {
                // Items are applied in list order, so a repeated OrderId keeps the last value:
                // items (5, 1) and (5, 3) leave order 5 with DisplayOrder 3.
                var order = orders.FirstOrDefault(o => o.Id == item.OrderId);
                if (order != null)
                {
                    order.DisplayOrder = item.DisplayOrder;
                }
            }

            // Lưu từng đơn hàng
            foreach (var order in orders)
            {
                // Each matched order is saved with its own UpdateAsync call, including one whose
                // value did not change; an exception here returns FailAndReload with its message.
                await _orderOpsRepository.UpdateAsync(order);
            }
        }
        catch (Exception ex)
        {
            result.Result = Result.FailAndReload;
            result.Message = $"Lỗi hệ thống: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Decides whether a driver's requested status change is allowed, looking only at the target
    /// status and the current pair of status and physical status. It returns true only when the
    /// target has a case below and both current values are in that case's lists; any target without
    /// a case returns false.
    /// </summary>
    private bool ValidateUpdateStatus(OrderStatus currentStatus, OrderPhysicalStatus currentPhysicalStatus,
        OrderStatus newStatus, OrderPhysicalStatus newPhysicalStatus)
    {
        var isValid = false;

        switch (newStatus)
        {
            // Processing requires status Pending with physical Preparing.
            case OrderStatus.Processing:
                if (currentStatus == OrderStatus.Pending && currentPhysicalStatus == OrderPhysicalStatus.Preparing)
                    isValid = true;
                break;

            // Pending requires status Processing with physical PickingUp or PickupFail.
            case OrderStatus.Pending:
                if (currentStatus == OrderStatus.Processing && 
                    (currentPhysicalStatus == OrderPhysicalStatus.PickingUp || currentPhysicalStatus == OrderPhysicalStatus.PickupFail))
                    isValid = true;
                break;

            // Shipping and PickupFail share their conditions, so from Processing or PickupFail
            // with PickingUp or PickupFail a driver may either succeed or fail again.
            case OrderStatus.Shipping:
                if ((currentStatus == OrderStatus.Processing || currentStatus == OrderStatus.PickupFail) && 
                    (currentPhysicalStatus == OrderPhysicalStatus.PickingUp || currentPhysicalStatus == OrderPhysicalStatus.PickupFail))
                    isValid = true;
                break;

            case OrderStatus.PickupFail:
                if ((currentStatus == OrderStatus.Processing || currentStatus == OrderStatus.PickupFail) && 
                    (currentPhysicalStatus == OrderPhysicalStatus.PickingUp || currentPhysicalStatus == OrderPhysicalStatus.PickupFail))
                    isValid = true;
                break;

            // DeliveredFail and SuccessDeliver also share conditions: status Shipping or
            // DeliveredFail with physical Delivering or DeliveredFail. For example, Shipping with
            // Delivering passes, while Shipping with PickingUp is rejected.
            case OrderStatus.DeliveredFail:
                if ((currentStatus == OrderStatus.Shipping || currentStatus == OrderStatus.DeliveredFail) &&
                    (currentPhysicalStatus == OrderPhysicalStatus.DeliveredFail || currentPhysicalStatus == OrderPhysicalStatus.Delivering))
                    isValid = true;
                break;

            case OrderStatus.SuccessDeliver:
                if ((currentStatus == OrderStatus.Shipping || currentStatus == OrderStatus.DeliveredFail) &&
                    (currentPhysicalStatus == OrderPhysicalStatus.DeliveredFail || currentPhysicalStatus == OrderPhysicalStatus.Delivering))
                    isValid = true;
                break;

            // ReturningFail and Returning share conditions: status ReturnedFail or ReturningFail
            // with physical ReturnPending or ReturnFail.
            case OrderStatus.ReturningFail:
                if ((currentStatus == OrderStatus.ReturnedFail || currentStatus == OrderStatus.ReturningFail) &&
                    (currentPhysicalStatus == OrderPhysicalStatus.ReturnPending || currentPhysicalStatus == OrderPhysicalStatus.ReturnFail))
                    isValid = true;
                break;

            case OrderStatus.Returning:
                if ((currentStatus == OrderStatus.ReturnedFail || currentStatus == OrderStatus.ReturningFail) &&
                    (currentPhysicalStatus == OrderPhysicalStatus.ReturnPending || currentPhysicalStatus == OrderPhysicalStatus.ReturnFail))
                    isValid = true;
                break;
        }

        return isValid;
    }
}
