/*
 * Builds three order reports by running stored procedures through Dapper on one injected database
 * connection. Each method follows the same path: check the user, scope the data by role, read
 * filters from the SmartTable search predicate, pass them as procedure parameters and map the
 * returned rows into a result object. Users with the Founder role may see all sales staff, while
 * everyone else is limited to their own id through SaleId. Lists of ids in the predicate arrive as
 * JSON arrays or other enumerables and are flattened to comma-separated strings. Any exception
 * inside a report is caught and returned as an Error result carrying the exception message instead
 * of being thrown.
 */
using AutoMapper;
using Dapper;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Newtonsoft.Json.Linq;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders
{
    /// <summary>
    /// Dịch vụ báo cáo đơn hàng sử dụng Stored Procedures
    /// </summary>
    public class OrderReportService : IOrderReportService
    {
        /// <summary>
        /// One connection serves every report query; the service never opens, closes or disposes it
        /// itself, so its lifetime belongs to whoever injected it.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        /// <summary>
        /// Used for the role lookups that decide whether a caller is a Founder, and in the debt
        /// report also to confirm that the user exists.
        /// </summary>
        private readonly IUserService _userService;

        public OrderReportService(
            IDbConnection dbConnection,
            IUserService userService)
        {
            this._dbConnection = dbConnection;
            this._userService = userService;
        }

        #region Báo cáo sản lượng theo ngày

        /// <summary>
        /// Báo cáo sản lượng theo ngày - sử dụng sp_GetOrderStatisticsByDate
        /// </summary>
        public async Task<OrderProductionResult> GetOrderProductionAsync(
            SmartTableParam param,
            int userId)
        {
            OrderProductionResult result = new OrderProductionResult();
            var storeName = "sp_GetOrderStatisticsByDate";

            try
            {
                // Lấy tham số từ SmartTable
                DateTimeOffset fromDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
                // The defaults cover the last 30 days up to the end of today, taken from the
                // server's current time, so an empty predicate still gives a bounded range.
                DateTimeOffset toDate = DateTimeHelper.EndOfDay(DateTimeOffset.Now);
                int? saleId = null;

                // A non-positive id is rejected as Invalid before any role lookup or database
                // call.
                if (userId <= 0)
                {
                    result.Result = Lada.Framework.DTO.Result.Invalid;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                var userRoles = await _userService.GetRolesAsync(userId);
                // This is an exact, case-sensitive match on Founder; any other user is restricted
                // to their own orders through SaleId, while a Founder leaves SaleId null.
                if (!userRoles.Any(r => r == "Founder"))
                {
                    saleId = userId;
                }

                // Lấy từ Search Predicate nếu có
                if (param?.Search?.PredicateObject != null)
                {
                    // The predicate is read through dynamic binding, so a value that cannot be
                    // bound or converted to DateTimeOffset fails at runtime and ends in the catch
                    // block as an Error result.
                    var predicateObject = param.Search.PredicateObject as dynamic;
                    // Both dates must be present; if only one is sent, the 30-day default stays in
                    // force.
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset fromDateObject = predicateObject.StartDate;
                        DateTimeOffset toDateObject = predicateObject.EndDate;
                        // Incoming values are shifted to server local time and then widened to the
                        // start and end of their days, so picking a single day covers that whole
                        // day.
                        fromDate = DateTimeHelper.StartOfDay(fromDateObject.ToLocalTime());
                        toDate = DateTimeHelper.EndOfDay(toDateObject.ToLocalTime().DateTime);
                    }
                }

                // Thực thi Stored Procedure
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                // SaleId is null for Founders; the names StartDate, EndDate and SaleId must match
                // the procedure's parameter names.
                parameters.Add("SaleId", saleId);

                result.Items = (await _dbConnection.QueryAsync<OrderProductionItem>(
                    storeName, parameters, commandType: CommandType.StoredProcedure)).ToList();

                // Counts the rows the procedure returned; the SmartTable paging settings are not
                // applied here, so the whole set is loaded into memory.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                // The message carries the raw exception text back to the caller.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        #endregion

        #region Báo cáo công nợ khách hàng

        /// <summary>
        /// Báo cáo công nợ khách hàng - sử dụng sp_GetSaleDebtReport
        /// </summary>
        public async Task<SaleDebtResult> GetSaleDebtReportAsync(
            SmartTableParam param,
            int userId)
        {
            SaleDebtResult result = new SaleDebtResult();
            var storeName = "sp_GetSaleDebtReport";

            try
            {
                // Lấy thông tin người dùng hiện tại
                var user = await _userService.GetByIdAsync(userId);
                // When the lookup finds no user, the method returns with only a message set and
                // never queries the report.
                if (user == null)
                {
                    result.Message = "Không tìm thấy thông tin người dùng";
                    return result;
                }

                // Kiểm tra xem có phải Founder không
                var userRoles = await _userService.GetRolesAsync(userId);
                // This check is case-insensitive, so founder or FOUNDER also grant the
                // unrestricted view.
                var founder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));

                // Lấy tham số từ SmartTable
                DateTime? fromDate = null;
                // Unlike the production report, the dates default to null, so without a date
                // filter no range bound is passed to the procedure.
                DateTime? toDate = null;
                int? saleId = null;
                string? saleIds = null; // Danh sách saleIds phân cách bằng dấu phẩy

                // Nếu không phải Founder, chỉ xem công nợ của chính mình
                if (!founder)
                {
                    saleId = userId;
                }

                // Lấy từ Search Predicate nếu có
                if (param?.Search?.PredicateObject != null)
                {
                    var predicateObject = param.Search.PredicateObject as dynamic;

                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset fromDateObject = predicateObject.StartDate;
                        DateTimeOffset toDateObject = predicateObject.EndDate;
                        // Only the calendar date of each value is kept, in the offset it arrived
                        // with and without conversion to local time; the end date becomes midnight
                        // at the start of that day, not its end.
                        fromDate = fromDateObject.Date;
                        toDate = toDateObject.Date;
                    }

                    // Chỉ Founder mới có thể lọc theo saleId cụ thể
                    if (founder)
                    {
                        if (predicateObject.SaleId != null)
                        {
                            // A single SaleId takes precedence over SaleIds; when it is set, the
                            // list is not read at all.
                            saleId = (int)predicateObject.SaleId;
                        }
                        // Hỗ trợ lọc nhiều saleIds (ví dụ: chọn phòng ban)
                        else if (predicateObject.SaleIds != null)
                        {
                            var saleIdsList = new List<int>();
                            // Xử lý JArray từ SmartTable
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
                            // Xử lý IEnumerable nếu có
                            else if (predicateObject.SaleIds is System.Collections.IEnumerable enumerable)
                            {
                                foreach (var item in enumerable)
                                {
                                    if (int.TryParse(item.ToString(), out int id))
                                    {
                                        saleIdsList.Add(id);
                                    }
                                }
                            }

                            // An empty or fully unparsable list leaves saleIds null, so it is
                            // treated as no list rather than as an empty one.
                            if (saleIdsList.Count > 0)
                            {
                                // For example, 3 and 7 give "3,7"; the procedure receives one
                                // string, not a table of ids.
                                saleIds = string.Join(",", saleIdsList);
                            }
                        }
                    }
                }

                // Thực thi Stored Procedure
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate);
                parameters.Add("EndDate", toDate);
                parameters.Add("SaleId", saleId);
                // At most one of SaleId and SaleIds is non-null: a Founder sends one or neither,
                // and a non-Founder sends only their own SaleId.
                parameters.Add("SaleIds", saleIds);

                result.Items = (await _dbConnection.QueryAsync<SaleDebtItem>(
                    storeName, parameters, commandType: CommandType.StoredProcedure)).ToList();

                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        #endregion

        #region Báo cáo đơn hàng theo tuyến

        /// <summary>
        /// Báo cáo đơn hàng theo tuyến - sử dụng sp_GetOrderReportByRoute
        /// </summary>
        public async Task<OrderReportByRouteResult> GetOrderReportByRouteAsync(
            SmartTableParam param,
            int userId)
        {
            OrderReportByRouteResult result = new OrderReportByRouteResult();
            var storeName = "sp_GetOrderReportByRoute";

            try
            {
                // Same early rejection of a non-positive id as in the production report.
                if (userId <= 0)
                {
                    result.Result = Lada.Framework.DTO.Result.Invalid;
                    result.Message = "Không xác định được người dùng";
                    return result;
                }

                var userRoles = await _userService.GetRolesAsync(userId);
                bool isFounder = userRoles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));

                // Lấy tham số từ SmartTable
                DateTimeOffset? fromDate = null;
                // There is no default range here, so null dates reach the procedure when the
                // predicate omits either date.
                DateTimeOffset? toDate = null;
                int? saleId = null;
                string? sourceCityIds = null;
                string? destCityIds = null;

                // Nếu không phải Founder, chỉ xem đơn hàng của chính mình
                if (!isFounder)
                {
                    saleId = userId;
                }

                // Lấy từ Search Predicate nếu có
                if (param?.Search?.PredicateObject != null)
                {
                    var predicateObject = param.Search.PredicateObject as dynamic;
                    
                    if (predicateObject.StartDate != null && predicateObject.EndDate != null)
                    {
                        DateTimeOffset fromDateObject = predicateObject.StartDate;
                        DateTimeOffset toDateObject = predicateObject.EndDate;
                        // Both ends are shifted to local time and widened to whole days, as in the
                        // production report.
                        fromDate = DateTimeHelper.StartOfDay(fromDateObject.ToLocalTime());
                        toDate = DateTimeHelper.EndOfDay(toDateObject.ToLocalTime());
                    }

                    // Only a Founder may pick another salesperson, and this report accepts no
                    // SaleIds list.
                    if (isFounder && predicateObject.SaleId != null)
                    {
                        saleId = (int)predicateObject.SaleId;
                    }

                    // Lọc theo sourceCityIds
                    if (predicateObject.SourceCityIds != null)
                    {
                        // The city filters apply to every user, Founder or not, and use the same
                        // parse-and-skip rule as the debt report's SaleIds.
                        var sourceCityIdsList = new List<int>();
                        if (predicateObject.SourceCityIds is Newtonsoft.Json.Linq.JArray jArray1)
                        {
                            foreach (var item in jArray1)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    sourceCityIdsList.Add(id);
                                }
                            }
                        }
                        else if (predicateObject.SourceCityIds is System.Collections.IEnumerable enumerable1)
                        {
                            foreach (var item in enumerable1)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    sourceCityIdsList.Add(id);
                                }
                            }
                        }
                        // A list that ends up empty leaves the source filter null.
                        if (sourceCityIdsList.Count > 0)
                        {
                            sourceCityIds = string.Join(",", sourceCityIdsList);
                        }
                    }

                    // Lọc theo destCityIds
                    if (predicateObject.DestCityIds != null)
                    {
                        // Destination cities are handled independently of source cities, so either
                        // filter may be set without the other.
                        var destCityIdsList = new List<int>();
                        if (predicateObject.DestCityIds is Newtonsoft.Json.Linq.JArray jArray2)
                        {
                            foreach (var item in jArray2)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    destCityIdsList.Add(id);
                                }
                            }
                        }
                        else if (predicateObject.DestCityIds is System.Collections.IEnumerable enumerable2)
                        {
                            foreach (var item in enumerable2)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                {
                                    destCityIdsList.Add(id);
                                }
                            }
                        }
                        if (destCityIdsList.Count > 0)
                        {
                            destCityIds = string.Join(",", destCityIdsList);
                        }
                    }
                }

                // Thực thi Stored Procedure
                var parameters = new DynamicParameters();
                // This procedure takes FromDate and ToDate, not the StartDate and EndDate names
                // used by the other two reports.
                parameters.Add("FromDate", fromDate);
                parameters.Add("ToDate", toDate);
                parameters.Add("SaleId", saleId);
                parameters.Add("SourceCityIds", sourceCityIds);
                parameters.Add("DestCityIds", destCityIds);

                result.Items = (await _dbConnection.QueryAsync<OrderReportByRouteItem>(
                    storeName, parameters, commandType: CommandType.StoredProcedure)).ToList();

                // Again the full result set is returned, with its row count as TotalRecord.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        #endregion
    }
}
