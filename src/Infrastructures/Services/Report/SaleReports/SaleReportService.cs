/*
 * Builds the sales report data by turning a smart-table filter and the caller's user id into
 * parameters for stored procedures, which run through Dapper on the injected connection and return
 * rows wrapped in result objects. Each report method follows the same path. It rejects an unknown
 * caller, then decides which sale ids the caller may see. Most methods decide this from role
 * names, but revenue by sale asks a visibility resolver. It then moves each date pair of the
 * filter onto whole local days and runs one query. A caller without the privileged role is pinned
 * to their own id as SaleId before the filter is read, so a sale id sent from the client only
 * counts for Founder, and in some methods Accountant. All of each method's work sits inside a try
 * block, so an exception comes back as an Error result carrying the exception message instead of
 * propagating.
 */
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Dapper;
using Newtonsoft.Json.Linq;
using System.Collections;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports
{
    /// <summary>
    /// Keeps no per-request state beyond the three injected dependencies. Every method builds its
    /// own parameters and result object, so calls do not share filter values.
    /// </summary>
    public class SaleReportService : ISaleReportService
    {
        /// <summary>
        /// The single connection that every report query goes through. The class neither opens nor
        /// disposes it, so its lifetime belongs to whoever injects it.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        private readonly IUserService _userService;
        /// <summary>
        /// Read only by GetOrderRevenueBySaleAsync, which takes its sale scope from this resolver
        /// instead of checking role names.
        /// </summary>
        private readonly IReconciliationVisibilityResolver _visibilityResolver;

        public SaleReportService(IDbConnection dbConnection, IUserService userService,
            IReconciliationVisibilityResolver visibilityResolver)
        {
            _dbConnection = dbConnection;
            _userService = userService;
            _visibilityResolver = visibilityResolver;
        }

        /// <summary>
        /// Returns revenue per sale with no paging. Only a caller with a Founder role, matched
        /// case-insensitively, may choose which sales to include; everyone else is limited to their
        /// own id.
        /// </summary>
        public async Task<SaleRevenueResult> GetSaleRevenueStatisticsAsync(SmartTableParam param, int userId)
        {
            var result = new SaleRevenueResult();
            try
            {
                var user = await _userService.GetByIdAsync(userId);
                
                // A missing user returns early with only the message set. Result keeps whatever
                // value a new SaleRevenueResult starts with.
                if (user == null)
                {
                    result.Message = "Không tìm thấy thông tin người dùng";
                    return result;
                }

                // Kiểm tra vai trò user và lấy SaleId từ token
                var userRoles = await _userService.GetRolesAsync(userId);
                // The match is case-insensitive here, unlike the exact comparison in
                // GetOrderRevenueStatisticsByDateAsync. A role stored as "founder" is therefore
                // privileged in this method but not in that one.
                var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
                
                // StartDate và EndDate là UTC từ frontend.
                DateTimeOffset? startDate = null;
                DateTimeOffset? endDate = null;
                
                // LUÔN LUÔN lấy SaleId từ token nếu không phải Founder (không tin tưởng giá trị gửi lên)
                int? saleId = null;
                string? saleIdsCsv = null;

                // saleId is fixed to the caller before the filter is read, and filter sale ids are
                // only read inside the isFounder branch. Because of this, a non-Founder request
                // can never name another sale.
                if (!isFounder)
                {
                    saleId = userId;
                }
                
                if (param?.Search?.PredicateObject is { } predicateObject)
                {
                    // Both ends must be present. A filter with only one end leaves both dates
                    // null, and the procedure then receives no date bounds at all.
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset startDateUtc = predicateObject.StartDate;
                        DateTimeOffset endDateUtc = predicateObject.EndDate;
                        
                        // Theo giờ local của hệ thống
                        var startDateLocal = startDateUtc.ToLocalTime();
                        var endDateLocal = endDateUtc.ToLocalTime();
                        
                        // Converting to server local time first makes the day boundaries fall on
                        // local calendar dates. For example, 17:00 UTC on a UTC+7 server is
                        // already 00:00 local on the following day, so that following day is where
                        // the range starts.
                        startDate = DateTimeHelper.StartOfDay(startDateLocal);
                        endDate = DateTimeHelper.EndOfDay(endDateLocal);
                    }
                    
                    // Nếu là Founder, có thể lọc theo saleId trong predicate
                    if (isFounder)
                    {
                        // SaleId takes priority over SaleIds: when a Founder sends both, the list
                        // is never parsed.
                        if (predicateObject.SaleId != null)
                        {
                            saleId = (int)predicateObject.SaleId;
                        }
                        // Lọc theo nhiều saleId (CSV) - khi user chọn nhiều sales trong Founder view
                        else if (predicateObject.SaleIds != null)
                        {
                            var saleIdsList = new List<int>();
                            // JArray: JSON array từ frontend
                            if (predicateObject.SaleIds is JArray jArray)
                            {
                                foreach (var item in jArray)
                                {
                                    if (int.TryParse(item.ToString(), out int id))
                                    {
                                        saleIdsList.Add(id);
                                    }
                                }
                            }
                            // Fallback: List/array từ các nguồn khác
                            else if (predicateObject.SaleIds is IEnumerable enumerable)
                            {
                                foreach (var item in enumerable)
                                {
                                    if (int.TryParse(item.ToString(), out int id))
                                    {
                                        saleIdsList.Add(id);
                                    }
                                }
                            }
                            // If no item parses, saleIdsCsv stays null. A Founder then sends null
                            // for both SaleId and SaleIds, exactly as if no sale filter had been
                            // given.
                            if (saleIdsList.Count > 0)
                            {
                                saleIdsCsv = string.Join(",", saleIdsList);
                            }
                        }
                    }
                }

                // All four parameters are always added, with null for any filter that was not set.
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", startDate);
                parameters.Add("EndDate", endDate);
                parameters.Add("SaleId", saleId);
                parameters.Add("SaleIds", saleIdsCsv);
                
                result.Items = (await _dbConnection.QueryAsync<SaleRevenueItem>("sp_GetSaleRevenueStatistics", parameters, commandType: CommandType.StoredProcedure)).ToList();
                
                // No paging is done here, so TotalRecord is simply the number of rows returned.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                // Any exception from the user lookup, the role lookup or the query ends up here.
                // Items keeps whatever value the new result object started with.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            
            return result;
        }

        /// <summary>
        /// Returns order revenue filtered by any mix of three date ranges: creation, pickup and
        /// successful delivery. At least one complete range is required, and only an exact
        /// "Founder" role may choose the sale.
        /// </summary>
        public async Task<OrderRevenueResult> GetOrderRevenueStatisticsByDateAsync(SmartTableParam param, int userId)
        {
            var result = new OrderRevenueResult();
            try
            {
                // The caller is rejected on the id alone. Unlike GetSaleRevenueStatisticsAsync,
                // the user record itself is never fetched.
                if (userId <= 0)
                {
                    result.Result = Result.Failed;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                // Kiểm tra vai trò user và lấy SaleId từ token
                var userRoles = await _userService.GetRolesAsync(userId);
                // This is an exact, case-sensitive comparison, so a role stored as "founder" is
                // treated as a regular sale here.
                var isFounder = userRoles.Any(r => r == "Founder");

                // Ngày mặc định: CreateDate
                DateTimeOffset? fromDate = null;
                DateTimeOffset? toDate = null;

                // Ngày truy vấn theo ngày lấy hàng
                DateTimeOffset? pickupStartDate = null;
                DateTimeOffset? pickupEndDate = null;

                // Lọc theo ngày giao thành công
                DateTimeOffset? deliveryStartDate = null;
                DateTimeOffset? deliveryEndDate = null;

                // Luôn luôn lấy SaleId từ token nếu không phải Founder (không tin tưởng giá trị gửi lên)
                int? saleId = null;

                if (!isFounder)
                {
                    saleId = userId;
                }

                if (param?.Search?.PredicateObject is { } predicateObject)
                {
                    // This is the creation-date range; the two ranges after it are parsed the same
                    // way but independently.
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset startDateUtc = predicateObject.StartDate;
                        DateTimeOffset endDateUtc = predicateObject.EndDate;

                        // Theo giờ local của hệ thống
                        var startDateLocal = startDateUtc.ToLocalTime();
                        var endDateLocal = endDateUtc.ToLocalTime();

                        fromDate = DateTimeHelper.StartOfDay(startDateLocal);
                        toDate = DateTimeHelper.EndOfDay(endDateLocal);
                    }

                    // Each range needs both of its own ends. For example, PickupStartDate without
                    // PickupEndDate leaves both pickup bounds null, while the creation and
                    // delivery ranges are still used.
                    if (predicateObject.PickupStartDate != null && predicateObject.PickupEndDate != null)
                    {
                        DateTimeOffset pickupStartDateUtc = predicateObject.PickupStartDate;
                        DateTimeOffset pickupEndDateUtc = predicateObject.PickupEndDate;

                        // Theo giờ local của hệ thống
                        var pickupStartDateLocal = pickupStartDateUtc.ToLocalTime();
                        var pickupEndDateLocal = pickupEndDateUtc.ToLocalTime();

                        pickupStartDate = DateTimeHelper.StartOfDay(pickupStartDateLocal);
                        pickupEndDate = DateTimeHelper.EndOfDay(pickupEndDateLocal);
                    }

                    if (predicateObject.DeliveryStartDate != null && predicateObject.DeliveryEndDate != null)
                    {
                        DateTimeOffset deliveryStartDateUtc = predicateObject.DeliveryStartDate;
                        DateTimeOffset deliveryEndDateUtc = predicateObject.DeliveryEndDate;

                        // Theo giờ local của hệ thống
                        var deliveryStartDateLocal = deliveryStartDateUtc.ToLocalTime();
                        var deliveryEndDateLocal = deliveryEndDateUtc.ToLocalTime();

                        deliveryStartDate = DateTimeHelper.StartOfDay(deliveryStartDateLocal);
                        deliveryEndDate = DateTimeHelper.EndOfDay(deliveryEndDateLocal);
                    }

                    // Nếu là Founder, có thể lọc theo saleId trong predicate
                    if (predicateObject.SaleId != null && !saleId.HasValue)
                    {
                        saleId = (int)predicateObject.SaleId;
                    }
                }

                // A range counts only after both of its ends were converted above. A request that
                // carries just one end of each range therefore fails the check below, even though
                // it sent three dates.
                var hasCreatedDateRange = fromDate.HasValue && toDate.HasValue;
                var hasPickupDateRange = pickupStartDate.HasValue && pickupEndDate.HasValue;
                var hasDeliveryDateRange = deliveryStartDate.HasValue && deliveryEndDate.HasValue;

                // Ít nhất một trong ba bộ lọc ngày phải được cung cấp.
                if (!hasCreatedDateRange && !hasPickupDateRange && !hasDeliveryDateRange)
                {
                    result.Result = Result.Failed;
                    result.Message = "Vui lòng chọn ít nhất một bộ lọc: Ngày tạo đơn, Ngày lấy hàng hoặc Ngày giao thành công";
                    return result;
                }

                // All seven values are sent on every call, with an unused range going through as a
                // pair of nulls.
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                parameters.Add("SaleId", saleId);
                parameters.Add("PickupStartDate", pickupStartDate);
                parameters.Add("PickupEndDate", pickupEndDate);
                parameters.Add("DeliveryStartDate", deliveryStartDate);
                parameters.Add("DeliveryEndDate", deliveryEndDate);

                result.Items = (await _dbConnection.QueryAsync<OrderRevenueItem>(
                    "sp_GetOrderRevenueStatisticsByDate",
                    parameters,
                    commandType: CommandType.StoredProcedure)).ToList();
                
                // No paging is done here, so the total is the row count.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            
            return result;
        }

        /// <summary>
        /// Returns revenue grouped by collection date. Founder and Accountant roles may choose any
        /// sale, other callers see only their own, and without a complete date pair the last 30
        /// days are used.
        /// </summary>
        public async Task<OrderRevenueByCollectionDateResult> GetOrderRevenueByCollectionDateAsync(SmartTableParam param, int userId)
        {
            var result = new OrderRevenueByCollectionDateResult();
            try
            {
                // Mặc định lấy trong 30 ngày cuối
                DateTimeOffset fromDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
                // The default window runs from the start of the day 30 days ago through the end of
                // today, which covers 31 calendar dates. It is replaced only when the filter
                // carries both StartDate and EndDate.
                DateTimeOffset toDate = (DateTimeOffset)DateTimeHelper.EndOfDay(DateTime.Now);
                int? saleId = null;

                // This runs after the defaults are computed but before any role lookup or query.
                if (userId <= 0)
                {
                    result.Result = Result.Failed;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                // Kiểm tra vai trò user
                var userRoles = await _userService.GetRolesAsync(userId);
                // Either role grants the wide view, and both are matched without regard to case.
                var isFounder = userRoles.Any(r => r.ToLower().Equals("founder", StringComparison.OrdinalIgnoreCase)
                    || r.ToLower().Equals("accountant", StringComparison.OrdinalIgnoreCase));

                // Nếu không phải Founder, luôn dùng userId từ token
                if (!isFounder)
                {
                    saleId = userId;
                }

                if (param?.Search?.PredicateObject is { } predicateObject)
                {
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset startDateUtc = predicateObject.StartDate;
                        DateTimeOffset endDateUtc = predicateObject.EndDate;

                        // Theo giờ local của hệ thống
                        var startDateLocal = startDateUtc.ToLocalTime();
                        var endDateLocal = endDateUtc.ToLocalTime();

                        // Unlike the other methods, the local DateTime without its offset is what
                        // reaches the day helpers here, and both results are stored as
                        // DateTimeOffset.
                        fromDate = DateTimeHelper.StartOfDay(startDateLocal.DateTime);
                        toDate = DateTimeHelper.EndOfDay(endDateLocal.DateTime);
                    }

                    // Nếu là Founder, có thể lọc theo saleId trong predicate
                    if (predicateObject.SaleId != null && !saleId.HasValue)
                    {
                        // This is only reached by Founder and Accountant, because their saleId is
                        // still null at this point. Other callers keep their own id.
                        saleId = (int)predicateObject.SaleId;
                    }
                }

                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                parameters.Add("SaleId", saleId);

                // The procedure always receives a date range, because the defaults fill in when
                // the filter has none.
                result.Items = (await _dbConnection.QueryAsync<OrderRevenueByCollectionDateItem>(
                    "sp_GetOrderRevenueStatisticsByCollectionDate_Optimized",
                    parameters,
                    commandType: CommandType.StoredProcedure)).ToList();

                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns revenue per sale. Here the visible sales are not decided by role names. Instead,
        /// the caller's visibility and any requested SaleId are combined by
        /// OrderRevenueSaleScope.Resolve, which produces the final SaleIds list.
        /// </summary>
        public async Task<OrderRevenueBySaleResult> GetOrderRevenueBySaleAsync(SmartTableParam param, int userId)
        {
            var result = new OrderRevenueBySaleResult();
            try
            {
                // Mặc định lấy trong 30 ngày cuối (Start of day of 30 days ago to End of day of today)
                DateTimeOffset fromDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
                // This uses the same 31-date default window as
                // GetOrderRevenueByCollectionDateAsync, overridden only by a full StartDate and
                // EndDate pair.
                DateTimeOffset toDate = (DateTimeOffset)DateTimeHelper.EndOfDay(DateTime.Now);

                // Lọc theo sale nếu user yêu cầu; phạm vi hiển thị của user vẫn được áp dụng phía dưới.
                int? requestedSaleId = null;

                // An invalid caller is rejected before the visibility lookup.
                if (userId <= 0)
                {
                    result.Result = Result.Failed;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                // Parse predicate
                if (param?.Search?.PredicateObject is { } predicateObject)
                {
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset startDateUtc = predicateObject.StartDate;
                        DateTimeOffset endDateUtc = predicateObject.EndDate;

                        // Theo giờ local của hệ thống
                        var startDateLocal = startDateUtc.ToLocalTime();
                        var endDateLocal = endDateUtc.ToLocalTime();

                        fromDate = DateTimeHelper.StartOfDay(startDateLocal);
                        toDate = DateTimeHelper.EndOfDay(endDateLocal);
                    }

                    // No role check is made here. Whether the requested sale is actually allowed
                    // is left to OrderRevenueSaleScope.Resolve below.
                    if (predicateObject.SaleId != null)
                    {
                        requestedSaleId = (int)predicateObject.SaleId;
                    }
                }

                // Áp dụng phạm vi hiển thị của user; stored procedure nhận danh sách SaleIds dạng CSV.
                var visibility = await _visibilityResolver.ResolveAsync(userId);
                // The resolve step must come after parsing the filter, because it takes the
                // requested sale id as input. Its result drives both the access check and the
                // parameter sent to the procedure.
                var scope = OrderRevenueSaleScope.Resolve(visibility, requestedSaleId);
                // A scope without read access returns an empty list with TotalRecord 0 and no
                // message, and the database is never queried.
                if (!scope.CanRead)
                {
                    result.Items = new List<OrderRevenueBySaleItem>();
                    result.TotalRecord = 0;
                    return result;
                }

                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                // Only the CSV from the scope is sent, so requestedSaleId never reaches the
                // procedure directly.
                parameters.Add("SaleIds", scope.SaleIdsCsv);

                result.Items = (await _dbConnection.QueryAsync<OrderRevenueBySaleItem>(
                    "sp_GetOrderRevenueStatisticsBySale_Optimized",
                    parameters,
                    commandType: CommandType.StoredProcedure)).ToList();

                // No paging is done here, so TotalRecord is the row count.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns paged revenue per customer. Founder and Accountant roles may filter by sale and
        /// by a list of customers, while other callers are pinned to their own sale id. Any caller
        /// may narrow the results to a single CustomerId.
        /// </summary>
        public async Task<CustomerRevenueResult> GetCustomerRevenueStatisticsAsync(SmartTableParam param, int userId)
        {
            var result = new CustomerRevenueResult();
            try
            {
                // StartDate và EndDate là UTC từ frontend.
                DateTimeOffset? fromDate = null;
                DateTimeOffset? toDate = null;
                int? customerId = null;

                // Lọc theo nhiều khách hàng (CSV)
                string? customerIds = null;

                // LUÔN LUÔN lấy SaleId từ token nếu không phải Founder/Accountant.
                int? saleId = null;

                // The id check happens after the locals are declared but before any role lookup or
                // query.
                if (userId <= 0)
                {
                    result.Result = Result.Failed;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                // Kiểm tra vai trò user
                var userRoles = await _userService.GetRolesAsync(userId);
                // This uses the same two roles as GetOrderRevenueByCollectionDateAsync, matched
                // without regard to case.
                var isFounder = userRoles.Any(r => r.ToLower().Equals("founder", StringComparison.OrdinalIgnoreCase)
                    || r.ToLower().Equals("accountant", StringComparison.OrdinalIgnoreCase));

                // Nếu không phải Founder, luôn dùng userId từ token
                if (!isFounder)
                {
                    saleId = userId;
                }

                if (param?.Search?.PredicateObject is { } predicateObject)
                {
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset startDateUtc = predicateObject.StartDate;
                        DateTimeOffset endDateUtc = predicateObject.EndDate;

                        // Theo giờ local của hệ thống
                        var startDateLocal = startDateUtc.ToLocalTime();
                        var endDateLocal = endDateUtc.ToLocalTime();

                        fromDate = DateTimeHelper.StartOfDay(startDateLocal);
                        toDate = DateTimeHelper.EndOfDay(endDateLocal);
                    }

                    // Lọc theo một khách hàng cụ thể
                    if (predicateObject.CustomerId != null)
                    {
                        // This filter has no role restriction, so any caller can pick one
                        // customer. It is also sent alongside any CustomerIds list rather than
                        // replacing it.
                        customerId = (int)predicateObject.CustomerId;
                    }

                    // Lọc theo nhiều khách hàng (CSV) - khi Founder/Accountant chọn nhiều khách hàng
                    if (predicateObject.CustomerIds != null && !saleId.HasValue)
                    {
                        // This is only reached by Founder and Accountant, because saleId is
                        // already set for everyone else. Values that do not parse are skipped: for
                        // example, ["12", 5, null] yields "12,5". If nothing parses, customerIds
                        // stays null.
                        var customerIdsList = new List<int>();
                        // JArray: JSON array từ frontend
                        if (predicateObject.CustomerIds is JArray jArray)
                        {
                            foreach (var item in jArray)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    customerIdsList.Add(id);
                                }
                            }
                        }
                        // Fallback: List/array từ các nguồn khác
                        else if (predicateObject.CustomerIds is IEnumerable enumerable)
                        {
                            foreach (var item in enumerable)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    customerIdsList.Add(id);
                                }
                            }
                        }
                        if (customerIdsList.Count > 0)
                        {
                            customerIds = string.Join(",", customerIdsList);
                        }
                    }

                    // Nếu là Founder, có thể lọc theo saleId trong predicate
                    if (predicateObject.SaleId != null && !saleId.HasValue)
                    {
                        // For the same reason as the customer list, a SaleId from the filter only
                        // takes effect for Founder and Accountant.
                        saleId = (int)predicateObject.SaleId;
                    }
                }

                // Phân trang
                var pageNumber = param?.Pagination?.PageIndex ?? 1; // Mặc định trang 1
                // If pagination or either of its values is missing, page 1 with 25 rows is used.
                // PageIndex reaches the procedure under the name PageNumber.
                var pageSize = param?.Pagination?.PageSize ?? 25;   // Mặc định 25 bản ghi/trang

                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                parameters.Add("CustomerId", customerId);
                parameters.Add("CustomerIds", customerIds);
                parameters.Add("SaleId", saleId);
                parameters.Add("PageNumber", pageNumber);
                parameters.Add("PageSize", pageSize);

                result.Items = (await _dbConnection.QueryAsync<CustomerRevenueItem>(
                    "sp_GetSaleRevenueByCustomer",
                    parameters,
                    commandType: CommandType.StoredProcedure)).ToList();
                
                // Lấy tổng số bản ghi từ item đầu tiên
                var itemsList = result.Items.ToList();
                // Every row carries the overall total, so the first row is enough. An empty page,
                // such as one past the last page, gives 0 even when earlier pages have rows.
                result.TotalRecord = itemsList.FirstOrDefault()?.TotalRecords ?? 0;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }
            
            return result;
        }
        /// <summary>
        /// Tells the client which filter controls to offer. Both flags are true exactly when the
        /// caller has the Founder or Accountant role, matched without regard to case. These are the
        /// same roles for which GetCustomerRevenueStatisticsAsync accepts SaleId and CustomerIds.
        /// </summary>
        public async Task<CustomerRevenuePermissionsResult> GetCustomerRevenuePermissionsAsync(int userId)
        {
            var result = new CustomerRevenuePermissionsResult();
            try
            {
                // An invalid id returns Failed and leaves both flags at their default values.
                if (userId <= 0)
                {
                    result.Result = Result.Failed;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                var userRoles = await _userService.GetRolesAsync(userId);
                var isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
                var isAccountant = userRoles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase));

                // The two flags always hold the same value, because they are computed from the
                // same two role checks.
                result.CanSelectSale = isFounder || isAccountant;
                result.CanSelectMultipleCustomers = isFounder || isAccountant;
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }


    }

}
