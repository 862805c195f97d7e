/*
 * Builds a per-driver productivity report. It confirms the user exists, then reads optional
 * date-range and driver-id filters from the table search object. Those filters go to a stored
 * procedure through Dapper, and the returned per-day rows are grouped by driver with summed
 * counts. Errors are reported in the result object instead of being thrown.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports
{
    public class DriverReportService : IDriverReportService
    {
        private readonly IDbConnection _dbConnection;
        private readonly IUserService _userService;

        public DriverReportService(IDbConnection dbConnection, IUserService userService)
        {
            _dbConnection = dbConnection;
            _userService = userService;
        }

        public async Task<DriverProductivityReportByDateResult> GetDriverProductivityReportByDateAsync(SmartTableParam param, int userId)
        {
            var result = new DriverProductivityReportByDateResult();

            try
            {
                // 1. Lấy thông tin user hiện tại
                var currentUser = await _userService.GetByIdAsync(userId);
                // If the user is missing, the method returns early with only a message set, so the
                // stored procedure is never called.
                if (currentUser == null)
                {
                    result.Message = "Không tìm thấy thông tin người dùng";
                    return result;
                }

                var roles = await _userService.GetRolesAsync(userId);
                bool isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));

                // 2. Xử lý Tham số
                DateTimeOffset? fromDate = null;
                DateTimeOffset? toDate = null;
                string? driverIdsStr = null;

                // A null anywhere along this chain leaves all three filters null, so the procedure
                // runs without date or driver restrictions.
                if (param?.Search?.PredicateObject != null)
                {
                    var filter = param.Search.PredicateObject;

                    // FromDate / ToDate
                    if (filter.FromDate != null && filter.ToDate != null)
                    {
                        // Both dates must be present; if only one is given, neither bound is
                        // applied. Each date is converted to server local time and passed to the
                        // start-of-day and end-of-day helpers, so picking the 3rd to the 5th
                        // covers three whole days.
                        var fromDto = (DateTimeOffset)filter.FromDate;
                        var toDto = (DateTimeOffset)filter.ToDate;
                        fromDate = DateTimeHelper.StartOfDay(fromDto.ToLocalTime().DateTime);
                        toDate = DateTimeHelper.EndOfDay(toDto.ToLocalTime().DateTime);
                    }

                    // DriverIds - parse từ JArray
                    if (filter.DriverIds != null)
                    {
                        var driverIdsList = new List<int>();

                        // Each element is converted through its string form, and any element that
                        // does not parse as an int is silently skipped, e.g. ["3","x",7] yields 3
                        // and 7.
                        if (filter.DriverIds is Newtonsoft.Json.Linq.JArray array)
                        {
                            foreach (var item in array)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                    driverIdsList.Add(id);
                            }
                        }
                        else if (filter.DriverIds is System.Collections.IEnumerable enumerable)
                        {
                            foreach (var item in enumerable)
                            {
                                if (int.TryParse(item.ToString(), out int id))
                                    driverIdsList.Add(id);
                            }
                        }

                        // An empty or fully unparseable list leaves the filter null rather than an
                        // empty string. Otherwise the ids are joined as comma-separated text, e.g.
                        // "3,7".
                        if (driverIdsList.Count > 0)
                        {
                            driverIdsStr = string.Join(",", driverIdsList);
                        }
                    }
                }

                // 3. Gọi Stored Procedure
                var parameters = new DynamicParameters();
                parameters.Add("FromDate", fromDate);
                parameters.Add("ToDate", toDate);
                parameters.Add("DriverIds", driverIdsStr);

                var items = await _dbConnection.QueryAsync<DriverProductivityReportByDateItem>(
                    "sp_GetDriverProductivityReportByDate",
                    parameters,
                    commandType: CommandType.StoredProcedure
                );

                // Driver names come from each group's first row, and counts are summed over all of
                // its rows. Drivers are sorted by total descending, with ties by full name A-Z, so
                // totals 12, 12, 5 put the two 12s alphabetically before the 5.
                var flatList = items.ToList();

                // 4. Gom nhóm theo Tài xế
                var groupedList = flatList
                    .GroupBy(x => x.DriverId)
                    .Select(g => new DriverProductivityGroupItem
                    {
                        DriverId = g.Key,
                        DriverUserName = g.First().DriverUserName,
                        DriverFullName = g.First().DriverFullName, // Tên hiển thị
                        PickupCount = g.Sum(x => x.PickupCount),
                        DeliveryCount = g.Sum(x => x.DeliveryCount),
                        TotalCount = g.Sum(x => x.TotalCount),
                        // Sắp xếp chi tiết ngày giảm dần
                        DailyDetails = g.OrderByDescending(x => x.ActivityDate).ToList()
                    })
                    .OrderByDescending(x => x.TotalCount)
                    .ThenBy(x => x.DriverFullName) // Phụ: A-Z
                    .ToList();

                result.Items = groupedList;
                // This counts drivers after grouping, not raw rows, and no paging is applied.
                result.TotalRecord = groupedList.Count;
            }
            catch (Exception ex)
            {
                // Exceptions from the user lookup, the query or the grouping all end here, with
                // Result set to Error and the exception message returned.
                result.Result = Result.Error;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
