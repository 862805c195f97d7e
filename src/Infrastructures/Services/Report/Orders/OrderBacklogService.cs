/*
 * Reads order backlog reports by running SQL Server stored procedures through Dapper on one
 * injected connection. Each public method pulls agency and city filters out of
 * `param.Search.PredicateObject`, turning each into a comma-separated id string or null, and
 * passes them as procedure parameters. Rows map onto report DTOs, and any exception comes back as
 * `Result.Error` with its message instead of being thrown. The by-agency report also groups rows
 * per agency and builds total rows in memory, while the detail report adds status, age and paging
 * parameters and reads the row count from the returned rows.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Microsoft.Data.SqlClient;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders {
    /// <summary>
    /// Service báo cáo tồn đọng đơn hàng.
    /// Gọi SP sp_GetOrderBacklogSummary & sp_GetOrderBacklogDetail.
    /// </summary>
    public class OrderBacklogService : IOrderBacklogService {
        /// <summary>
        /// Shared by every call. This class never opens, closes or disposes it, so whoever injects
        /// it owns its lifetime.
        /// </summary>
        private readonly IDbConnection _dbConnection;

        public OrderBacklogService(IDbConnection dbConnection) {
            _dbConnection = dbConnection;
        }

        /// <summary>
        /// Returns the procedure's rows unchanged, with no grouping or totals computed here; a
        /// filter that parsed to nothing is sent as null.
        /// </summary>
        public async Task<OrderBacklogResult> GetBacklogSummaryAsync(SmartTableParam param) {
            var result = new OrderBacklogResult();

            try {
                var agencyIds = ParseAgencyIds(param);
                var (sourceCityIds, destCityIds) = ParseCityFilters(param);

                // Dapper binds these by name, so each key must match a parameter name declared on
                // the procedure.
                var parameters = new DynamicParameters();
                parameters.Add("AgencyIds", agencyIds);
                parameters.Add("SourceCityIds", sourceCityIds);
                parameters.Add("DestCityIds", destCityIds);

                var items = await _dbConnection.QueryAsync<OrderBacklogItem>(
                    "sp_GetOrderBacklogSummary",
                    parameters,
                    commandType: CommandType.StoredProcedure
                );

                result.Items = items.ToList();
            } catch (Exception ex) {
                // On failure `Items` keeps whatever value the result type starts with, and the
                // caller sees only the exception text in `Message`.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Same filters as the plain summary, but rows are grouped per agency here, and per-agency,
        /// per-status and overall totals are built from the same row list.
        /// </summary>
        public async Task<OrderBacklogByAgencyResult> GetBacklogSummaryByAgencyAsync(SmartTableParam param) {
            var result = new OrderBacklogByAgencyResult();

            try {
                var agencyIds = ParseAgencyIds(param);
                var (sourceCityIds, destCityIds) = ParseCityFilters(param);

                var parameters = new DynamicParameters();
                parameters.Add("AgencyIds", agencyIds);
                parameters.Add("SourceCityIds", sourceCityIds);
                parameters.Add("DestCityIds", destCityIds);

                var items = await _dbConnection.QueryAsync<OrderBacklogItem>(
                    "sp_GetOrderBacklogSummaryByAgency",
                    parameters,
                    commandType: CommandType.StoredProcedure
                );

                // Materialised once because the rows are enumerated many times below: grouping,
                // `Any` and every `Sum`.
                var allItems = items.ToList();

                // Nhóm theo đại lý
                result.Agencies = allItems
                    .GroupBy(x => new { x.AgencyId, x.AgencyName })
                    .OrderBy(g => g.Key.AgencyName)
                    .Select(g => {
                        // Groups are keyed on both `AgencyId` and `AgencyName` and sorted by name,
                        // so one id returned with two spellings of its name yields two separate
                        // groups.
                        var agencyItems = g.ToList();
                        // The per-agency total row sums every count and fee column over that
                        // agency's status rows; for example status rows with `D0` of 3 and 5 give
                        // a `D0` of 8.
                        var totalItem = new OrderBacklogItem {
                            AgencyId = g.Key.AgencyId,
                            AgencyName = g.Key.AgencyName,
                            StatusGroup = "TỔNG CỘNG",
                            StatusOrder = 99,
                            D0 = agencyItems.Sum(x => x.D0),
                            D1 = agencyItems.Sum(x => x.D1),
                            D2 = agencyItems.Sum(x => x.D2),
                            D3 = agencyItems.Sum(x => x.D3),
                            D4 = agencyItems.Sum(x => x.D4),
                            D5 = agencyItems.Sum(x => x.D5),
                            D6 = agencyItems.Sum(x => x.D6),
                            D7 = agencyItems.Sum(x => x.D7),
                            D7Plus = agencyItems.Sum(x => x.D7Plus),
                            Total = agencyItems.Sum(x => x.Total),
                            FeeD0 = agencyItems.Sum(x => x.FeeD0),
                            FeeD1 = agencyItems.Sum(x => x.FeeD1),
                            FeeD2 = agencyItems.Sum(x => x.FeeD2),
                            FeeD3 = agencyItems.Sum(x => x.FeeD3),
                            FeeD4 = agencyItems.Sum(x => x.FeeD4),
                            FeeD5 = agencyItems.Sum(x => x.FeeD5),
                            FeeD6 = agencyItems.Sum(x => x.FeeD6),
                            FeeD7 = agencyItems.Sum(x => x.FeeD7),
                            FeeD7Plus = agencyItems.Sum(x => x.FeeD7Plus),
                            FeeTotal = agencyItems.Sum(x => x.FeeTotal)
                        };

                        // `GrandTotal` repeats `totalItem.Total`, summing the same rows a second
                        // time.
                        return new OrderBacklogAgencyGroup {
                            AgencyId = g.Key.AgencyId,
                            AgencyName = g.Key.AgencyName,
                            Items = agencyItems,
                            TotalItem = totalItem,
                            GrandTotal = agencyItems.Sum(x => x.Total)
                        };
                    })
                    .ToList();

                // Tính tổng cho tất cả đại lý
                if (allItems.Any()) {
                    // Cross-agency totals per status. Rows are keyed on `StatusGroup` plus
                    // `StatusOrder` and ordered by `StatusOrder`, so two agencies' rows for the
                    // same status merge into one line. With no rows at all, this and
                    // `GrandTotalItem` stay at their defaults.
                    result.GrandTotalItems = allItems
                        .GroupBy(x => new { x.StatusGroup, x.StatusOrder })
                        .Select(g => new OrderBacklogItem {
                            StatusGroup = g.Key.StatusGroup,
                            StatusOrder = g.Key.StatusOrder,
                            D0 = g.Sum(x => x.D0),
                            D1 = g.Sum(x => x.D1),
                            D2 = g.Sum(x => x.D2),
                            D3 = g.Sum(x => x.D3),
                            D4 = g.Sum(x => x.D4),
                            D5 = g.Sum(x => x.D5),
                            D6 = g.Sum(x => x.D6),
                            D7 = g.Sum(x => x.D7),
                            D7Plus = g.Sum(x => x.D7Plus),
                            Total = g.Sum(x => x.Total),
                            FeeD0 = g.Sum(x => x.FeeD0),
                            FeeD1 = g.Sum(x => x.FeeD1),
                            FeeD2 = g.Sum(x => x.FeeD2),
                            FeeD3 = g.Sum(x => x.FeeD3),
                            FeeD4 = g.Sum(x => x.FeeD4),
                            FeeD5 = g.Sum(x => x.FeeD5),
                            FeeD6 = g.Sum(x => x.FeeD6),
                            FeeD7 = g.Sum(x => x.FeeD7),
                            FeeD7Plus = g.Sum(x => x.FeeD7Plus),
                            FeeTotal = g.Sum(x => x.FeeTotal)
                        })
                        .OrderBy(x => x.StatusOrder)
                        .ToList();

                    // The overall total equals the sum of all per-agency `TotalItem` rows, because
                    // both add up the same `allItems`.
                    result.GrandTotalItem = new OrderBacklogItem {
                        StatusGroup = "TỔNG TẤT CẢ",
                        StatusOrder = 99,
                        D0 = allItems.Sum(x => x.D0),
                        D1 = allItems.Sum(x => x.D1),
                        D2 = allItems.Sum(x => x.D2),
                        D3 = allItems.Sum(x => x.D3),
                        D4 = allItems.Sum(x => x.D4),
                        D5 = allItems.Sum(x => x.D5),
                        D6 = allItems.Sum(x => x.D6),
                        D7 = allItems.Sum(x => x.D7),
                        D7Plus = allItems.Sum(x => x.D7Plus),
                        Total = allItems.Sum(x => x.Total),
                        FeeD0 = allItems.Sum(x => x.FeeD0),
                        FeeD1 = allItems.Sum(x => x.FeeD1),
                        FeeD2 = allItems.Sum(x => x.FeeD2),
                        FeeD3 = allItems.Sum(x => x.FeeD3),
                        FeeD4 = allItems.Sum(x => x.FeeD4),
                        FeeD5 = allItems.Sum(x => x.FeeD5),
                        FeeD6 = allItems.Sum(x => x.FeeD6),
                        FeeD7 = allItems.Sum(x => x.FeeD7),
                        FeeD7Plus = allItems.Sum(x => x.FeeD7Plus),
                        FeeTotal = allItems.Sum(x => x.FeeTotal)
                    };
                }
            } catch (Exception ex) {
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Paged list of orders for one status and age bucket. Paging happens inside the procedure,
        /// which also reports the full row count on each row.
        /// </summary>
        public async Task<OrderBacklogDetailResult> GetBacklogDetailAsync(SmartTableParam param) {
            var result = new OrderBacklogDetailResult();

            try {
                // Lấy tham số từ PredicateObject
                var agencyIds = ParseAgencyIds(param);
                // Both default to 0 when the predicate or its member is absent, and 0 is still
                // sent to the procedure.
                int statusOrder = 0;
                int daysAgo = 0;
                if (param?.Search?.PredicateObject != null) {
                    // The explicit `(int)` casts are resolved at runtime. A value they can't
                    // convert throws, and the catch below turns that into an error result.
                    dynamic predObj = param.Search.PredicateObject;
                    if (predObj.StatusOrder != null) {
                        statusOrder = (int)predObj.StatusOrder;
                    }
                    if (predObj.DaysAgo != null) {
                        daysAgo = (int)predObj.DaysAgo;
                    }
                }

                // IMPORTANT: DataGrid sends pagination info nested inside Pagination object
                // Use ?. to avoid NullReferenceException
                var pageIndex = param?.Pagination?.PageIndex ?? 1;
                // When `Pagination` is missing, the procedure gets page 1 with 20 rows.
                var pageSize = param?.Pagination?.PageSize ?? 20;

                var (sourceCityIds, destCityIds) = ParseCityFilters(param);

                var parameters = new DynamicParameters();
                parameters.Add("StatusOrder", statusOrder);
                parameters.Add("DaysAgo", daysAgo);
                parameters.Add("AgencyIds", agencyIds);
                parameters.Add("SourceCityIds", sourceCityIds);
                parameters.Add("DestCityIds", destCityIds);
                parameters.Add("PageIndex", pageIndex);
                parameters.Add("PageSize", pageSize);

                var items = await _dbConnection.QueryAsync<OrderBacklogDetailItem>(
                    "sp_GetOrderBacklogDetail",
                    parameters,
                    commandType: CommandType.StoredProcedure
                );

                result.Items = items.ToList();
                // The count is read from the first row. A page with no rows, such as one past the
                // end, therefore reports `TotalRecord` 0 even when matching orders exist.
                result.TotalRecord = result.Items?.FirstOrDefault()?.TotalRecord ?? 0;
            } catch (Exception ex) {
                // Same error handling as the other reports: no rethrow, just `Result.Error` and
                // the exception message.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Parse AgencyIds từ SmartTableParam.Search.PredicateObject.
        /// Frontend gửi AgencyIds dạng int[] hoặc string[] qua PredicateObject.
        /// → trả về chuỗi "1,2,3" để truyền SP, hoặc null nếu không filter.
        /// </summary>
        private static string? ParseAgencyIds(SmartTableParam param) {
            // With no predicate there is no agency filter, and null is sent to the procedure.
            if (param?.Search?.PredicateObject == null) {
                return null;
            }

            dynamic predicateObject = param.Search.PredicateObject;

            // A missing or null `AgencyIds` member is treated the same as an absent predicate.
            if (predicateObject.AgencyIds == null) {
                return null;
            }

            var agencyIdList = new List<int>();

            // Xử lý khi gửi qua body (JArray)
            if (predicateObject.AgencyIds is Newtonsoft.Json.Linq.JArray jArray) {
                // Each array element is parsed from its text, and elements that aren't integers
                // are dropped; `["3","x",7]` becomes "3,7".
                foreach (var item in jArray) {
                    if (int.TryParse(item.ToString(), out var id)) {
                        agencyIdList.Add(id);
                    }
                }
            }
            // Xử lý khi gửi qua query string
            else if (predicateObject.AgencyIds is string or Newtonsoft.Json.Linq.JValue) {
                // A single value must parse as one whole integer: "5" gives "5", but "1,2" fails
                // to parse and adds nothing.
                if (int.TryParse(predicateObject.AgencyIds.ToString(), out int singleId)) {
                    agencyIdList.Add(singleId);
                }
            }
            else if (predicateObject.AgencyIds is System.Collections.IEnumerable enumerable) {
                // A plain string is handled above as one value, so "12" stays the single id 12.
                foreach (var item in enumerable) {
                    // Covers other sequences such as an `int[]` or `List<int>`. Null elements are
                    // skipped because `TryParse` on null returns false.
                    if (int.TryParse(item?.ToString(), out var id)) {
                        agencyIdList.Add(id);
                    }
                }
            }

            // If no id parsed, this returns null, the same as when `AgencyIds` is absent, never an
            // empty string.
            return agencyIdList.Count > 0 ? string.Join(",", agencyIdList) : null;
        }

        private static (string? SourceCityIds, string? DestCityIds) ParseCityFilters(SmartTableParam param) {
            // Both stay null unless a predicate is present and the member yields at least one id.
            string? sourceCityIds = null;
            string? destCityIds = null;

            if (param?.Search?.PredicateObject == null) {
                return (sourceCityIds, destCityIds);
            }

            dynamic predicateObject = param.Search.PredicateObject;

            // Each member is read through `dynamic` and handed to the same parser, so source and
            // destination follow identical rules.
            sourceCityIds = ParseIntArrayToString(predicateObject.SourceCityIds);
            destCityIds = ParseIntArrayToString(predicateObject.DestCityIds);

            return (sourceCityIds, destCityIds);
        }

        private static string? ParseIntArrayToString(dynamic? value) {
            // Null input gives no filter.
            if (value == null) {
                return null;
            }

            var intList = new List<int>();

            if (value is Newtonsoft.Json.Linq.JArray jArray) {
                foreach (var item in jArray) {
                    // Array elements keep any integer, including 0 and negatives; only the
                    // single-value branch below requires a positive id.
                    if (int.TryParse(item.ToString(), out var id)) {
                        intList.Add(id);
                    }
                }
            } else if (int.TryParse(value.ToString(), out int singleId) && singleId > 0) {
                // Any other value is parsed from its `ToString` text as one id and kept only if
                // above zero: "12" gives "12", while "0" and "1,2" give null.
                intList.Add(singleId);
            }

            // An empty result maps to null, matching `ParseAgencyIds`.
            return intList.Count > 0 ? string.Join(",", intList) : null;
        }
    }
}
