/*
 * Builds three fuel-refill reports (by driver, by date and by truck) from SQL stored procedures
 * called through Dapper. Each public method turns the smart-table search object into a date range
 * and comma-joined id lists with ParseSearchParams, then binds the same five parameters. By-driver
 * and by-truck run a summary procedure and a detail procedure over one parameter set and nest the
 * detail rows under matching summary rows by id. By-date runs a single procedure and groups its
 * rows by date in memory, computing the totals itself. Exceptions raised while parsing, querying
 * or mapping are caught and returned on the result object, not rethrown.
 */
using System.Data;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards
{
    /// <summary>
    /// The only state is the injected connection, so the three report methods are independent and
    /// each issues its own queries.
    /// </summary>
    public class FuelRefillReportService : IFuelRefillReportService
    {
        /// <summary>
        /// Both queries inside one method use this connection and are awaited one after the other,
        /// never concurrently.
        /// </summary>
        private readonly IDbConnection _dbConnection;

        public FuelRefillReportService(IDbConnection dbConnection)
        {
            _dbConnection = dbConnection;
        }

        /// <summary>
        /// Takes the summary rows from the first procedure as the output items, then attaches to
        /// each one the per-truck rows that share its DriverId.
        /// </summary>
        public async Task<FuelRefillReportByDriverResult> GetFuelRefillReportByDriverAsync(SmartTableParam param)
        {
            var result = new FuelRefillReportByDriverResult();

            try
            {
                // Parse filters
                var (fromDate, toDate, driverIds, truckIds, statuses) = ParseSearchParams(param);

                // Taking .Date drops the time of day, so the end-of-day time set by
                // ParseSearchParams is not passed on; both procedures receive only the calendar
                // dates.
                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate.Date);
                parameters.Add("EndDate", toDate.Date);
                parameters.Add("DriverIds", driverIds);
                parameters.Add("TruckIds", truckIds);
                parameters.Add("Statuses", statuses);

                var driverItems = (await _dbConnection.QueryAsync<FuelRefillReportByDriverItem>(
                    "sp_GetFuelRefillReportByDriver",
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                // Runs with the same DynamicParameters instance as the first query, so both result
                // sets cover the same filters.
                var truckDetailRows = (await _dbConnection.QueryAsync<DriverTruckDetailRow>(
                    "sp_GetFuelRefillReportByDriverAndTruck",
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                // Assign nested data
                foreach (var driver in driverItems)
                {
                    // Scans every detail row for each driver. A driver with no matching rows gets
                    // an empty list, and detail rows whose DriverId has no summary row are
                    // dropped. Only truck-level fields are copied; the driver name columns read
                    // into DriverTruckDetailRow are not.
                    driver.TruckDetails = truckDetailRows
                        .Where(d => d.DriverId == driver.DriverId)
                        .Select(d => new FuelRefillReportByTruckItem
                        {
                            TruckId = d.TruckId,
                            TruckPlate = d.TruckPlate,
                            TruckName = d.TruckName,
                            TotalRefillCount = d.TotalRefillCount,
                            TotalDistanceKm = d.TotalDistanceKm,
                            TotalActualLiters = d.TotalActualLiters,
                            TotalActualAmount = d.TotalActualAmount,
                            AvgUnitPrice = d.AvgUnitPrice,
                            TotalCardAmount = d.TotalCardAmount,
                            TotalCashAmount = d.TotalCashAmount
                        })
                        .ToList();
                }

                result.Items = driverItems;
                // No paging is applied here, so the count is the full number of drivers returned.
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                // Every failure is reported with this same result code, whatever its cause,
                // together with the exception text. Items keeps whatever the result object was
                // created with.
                result.Result = Result.InvalidTimestampParams;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Unlike the other two reports, this one gets only detail rows, so the per-date totals are
        /// computed here, not by the database.
        /// </summary>
        public async Task<FuelRefillReportByDateResult> GetFuelRefillReportByDateAsync(SmartTableParam param)
        {
            var result = new FuelRefillReportByDateResult();

            try
            {
                var (fromDate, toDate, driverIds, truckIds, statuses) = ParseSearchParams(param);

                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate.Date);
                parameters.Add("EndDate", toDate.Date);
                parameters.Add("DriverIds", driverIds);
                parameters.Add("TruckIds", truckIds);
                parameters.Add("Statuses", statuses);

                var rows = (await _dbConnection.QueryAsync<DateDriverTruckReportRow>(
                    "sp_GetFuelRefillReportByDate",
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                // Groups on the exact RefillDate value and sorts dates in ascending order.
                // AvgUnitPrice is weighted by volume, not a mean of row averages. For example,
                // rows of 10 L for 250 and 30 L for 810 give 1060 / 40 = 26.5, where averaging 25
                // and 27 would give 26. A date with zero total liters gets 0 and avoids a division
                // by zero. Each detail keeps the order in which the procedure returned its rows.
                var items = rows
                    .GroupBy(x => x.RefillDate)
                    .OrderBy(g => g.Key)
                    .Select(g => new FuelRefillReportByDateItem
                    {
                        RefillDate = g.Key,
                        TotalRefillCount = g.Sum(x => x.TotalRefillCount),
                        TotalDistanceKm = g.Sum(x => x.TotalDistanceKm),
                        TotalActualLiters = g.Sum(x => x.TotalActualLiters),
                        TotalActualAmount = g.Sum(x => x.TotalActualAmount),
                        AvgUnitPrice = g.Sum(x => x.TotalActualLiters) > 0
                            ? g.Sum(x => x.TotalActualAmount) / g.Sum(x => x.TotalActualLiters)
                            : 0,
                        TotalCardAmount = g.Sum(x => x.TotalCardAmount),
                        TotalCashAmount = g.Sum(x => x.TotalCashAmount),

                        Details = g.Select(d => new FuelRefillReportByDateDetailItem
                        {
                            DriverId = d.DriverId,
                            DriverUserName = d.DriverUserName,
                            DriverFullName = d.DriverFullName,
                            TruckId = d.TruckId,
                            TruckPlate = d.TruckPlate,
                            TruckName = d.TruckName,
                            Status = d.Status,
                            TotalRefillCount = d.TotalRefillCount,
                            TotalDistanceKm = d.TotalDistanceKm,
                            TotalActualLiters = d.TotalActualLiters,
                            TotalActualAmount = d.TotalActualAmount,
                            AvgUnitPrice = d.AvgUnitPrice,
                            TotalCardAmount = d.TotalCardAmount,
                            TotalCashAmount = d.TotalCashAmount
                        }).ToList()

                    }).ToList();

                result.Items = items;
                // Counts distinct dates, not the underlying detail rows.
                result.TotalRecord = items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Result.InvalidTimestampParams;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Mirrors the by-driver report with the roles swapped: trucks are the summary rows and
        /// drivers are nested under them by TruckId.
        /// </summary>
        public async Task<FuelRefillReportByTruckResult> GetFuelRefillReportByTruckAsync(SmartTableParam param)
        {
            var result = new FuelRefillReportByTruckResult();

            try
            {
                var (fromDate, toDate, driverIds, truckIds, statuses) = ParseSearchParams(param);

                var parameters = new DynamicParameters();
                parameters.Add("StartDate", fromDate.Date);
                parameters.Add("EndDate", toDate.Date);
                parameters.Add("DriverIds", driverIds);
                parameters.Add("TruckIds", truckIds);
                parameters.Add("Statuses", statuses);

                var truckItems = (await _dbConnection.QueryAsync<FuelRefillReportByTruckSummaryItem>(
                    "sp_GetFuelRefillReportByTruck",
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                var driverDetailRows = (await _dbConnection.QueryAsync<TruckDriverDetailRow>(
                    "sp_GetFuelRefillReportByTruckDetail",
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                // Assign nested data
                foreach (var truck in truckItems)
                {
                    // A truck with no matching detail rows gets an empty list. Detail rows for
                    // trucks absent from the summary are dropped.
                    truck.DriverDetails = driverDetailRows
                        .Where(d => d.TruckId == truck.TruckId)
                        .Select(d => new FuelRefillReportByTruckDriverDetailItem
                        {
                            DriverId = d.DriverId,
                            DriverUserName = d.DriverUserName,
                            DriverFullName = d.DriverFullName,
                            TotalRefillCount = d.TotalRefillCount,
                            TotalDistanceKm = d.TotalDistanceKm,
                            TotalActualLiters = d.TotalActualLiters,
                            TotalActualAmount = d.TotalActualAmount,
                            AvgUnitPrice = d.AvgUnitPrice,
                            TotalCardAmount = d.TotalCardAmount,
                            TotalCashAmount = d.TotalCashAmount
                        })
                        .ToList();
                }

                result.Items = truckItems;
                result.TotalRecord = result.Items.Count;
            }
            catch (Exception ex)
            {
                result.Result = Result.InvalidTimestampParams;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Parse common search params (StartDate, EndDate, DriverIds, TruckIds, Statuses)
        /// </summary>
        private (DateTimeOffset fromDate, DateTimeOffset toDate, string driverIds, string truckIds, string statuses) ParseSearchParams(SmartTableParam param)
        {
            // The default range runs from the start of the day 30 days ago to the end of today,
            // both using the local offset. Statuses defaults to "1" only when the search has no
            // Statuses member; a Statuses value that parses to no ids yields null instead.
            var fromDate = DateTimeHelper.StartOfDay(DateTimeOffset.Now.AddDays(-30));
            var toDate = DateTimeHelper.EndOfDay(DateTimeOffset.Now);
            string driverIds = null;
            string truckIds = null;
            string statuses = "1";

            if (param?.Search?.PredicateObject != null)
            {
                // Members are resolved at run time. Any failure here propagates to the calling
                // method's catch and comes back as an error result.
                dynamic search = param.Search.PredicateObject;

                // Both dates must be present. If only one is given, it is ignored and the 30-day
                // default stays. Each date is converted to local time before being snapped to the
                // start or end of its day.
                if (search.StartDate != null && search.EndDate != null)
                {
                    DateTimeOffset startDate = search.StartDate;
                    DateTimeOffset endDate = search.EndDate;
                    fromDate = DateTimeHelper.StartOfDay(startDate.ToLocalTime());
                    toDate = DateTimeHelper.EndOfDay(endDate.ToLocalTime());
                }

                if (search.DriverIds != null)
                    driverIds = ParseIdList(search.DriverIds);

                if (search.TruckIds != null)
                    truckIds = ParseIdList(search.TruckIds);

                if (search.Statuses != null)
                    statuses = ParseIdList(search.Statuses);
            }

            return (fromDate, toDate, driverIds, truckIds, statuses);
        }

        /// <summary>
        /// Keeps only the items whose text parses as an int and joins them with commas in input
        /// order, keeping duplicates. For example, ["3","x",7,3] gives "3,7,3". An empty list, an
        /// all-invalid list, or an input that is neither a JArray nor enumerable gives null. A
        /// plain string is itself enumerable, so its characters are parsed one by one: "12" becomes
        /// "1,2".
        /// </summary>
        private string ParseIdList(object ids)
        {
            if (ids == null) return null;

            var idList = new List<int>();

            // JArray is tested first. Each token's ToString text is what gets parsed, so both
            // numeric and string JSON values are accepted.
            if (ids is Newtonsoft.Json.Linq.JArray jArray)
            {
                foreach (var token in jArray)
                {
                    if (int.TryParse(token.ToString(), out var id))
                        idList.Add(id);
                }
            }
            else if (ids is System.Collections.IEnumerable enumerable)
            {
                foreach (var item in enumerable)
                {
                    if (int.TryParse(item.ToString(), out var id))
                        idList.Add(id);
                }
            }

            // Returning null rather than an empty string keeps "no usable ids" the same as "filter
            // not given" when the value reaches the procedure.
            return idList.Count > 0 ? string.Join(",", idList) : null;
        }

        /// <summary>
        /// Dapper fills these properties by matching column names from
        /// sp_GetFuelRefillReportByDriverAndTruck. DriverId is the join key back to the driver
        /// summary rows.
        /// </summary>
        private class DriverTruckDetailRow
        {
            public int DriverId { get; set; }

            public string DriverUserName { get; set; } = string.Empty;

            public string DriverFullName { get; set; } = string.Empty;

            public int TruckId { get; set; }

            public string TruckPlate { get; set; } = string.Empty;

            public string TruckName { get; set; } = string.Empty;

            public int TotalRefillCount { get; set; }

            public int TotalDistanceKm { get; set; }

            public decimal TotalActualLiters { get; set; }

            public decimal TotalActualAmount { get; set; }

            public decimal AvgUnitPrice { get; set; }

            public decimal TotalCardAmount { get; set; }

            public decimal TotalCashAmount { get; set; }
        }

        /// <summary>
        /// Each row from sp_GetFuelRefillReportByDate becomes one detail item under its RefillDate
        /// group. Status is carried into the details only, and the per-row AvgUnitPrice is copied
        /// through unchanged.
        /// </summary>
        private class DateDriverTruckReportRow
        {
            public DateTime RefillDate { get; set; }

            public int DriverId { get; set; }

            public string DriverUserName { get; set; } = string.Empty;

            public string DriverFullName { get; set; } = string.Empty;

            public int TruckId { get; set; }

            public string TruckPlate { get; set; } = string.Empty;

            public string TruckName { get; set; } = string.Empty;

            public int Status { get; set; }

            public int TotalRefillCount { get; set; }

            public int TotalDistanceKm { get; set; }

            public decimal TotalActualLiters { get; set; }

            public decimal TotalActualAmount { get; set; }

            public decimal AvgUnitPrice { get; set; }

            public decimal TotalCardAmount { get; set; }

            public decimal TotalCashAmount { get; set; }
        }

        /// <summary>
        /// Rows from sp_GetFuelRefillReportByTruckDetail. TruckId is used only to match each row to
        /// its truck summary and is not copied into the output detail item.
        /// </summary>
        private class TruckDriverDetailRow
        {
            public int TruckId { get; set; }

            public int DriverId { get; set; }

            public string DriverUserName { get; set; } = string.Empty;

            public string DriverFullName { get; set; } = string.Empty;

            public int TotalRefillCount { get; set; }

            public int TotalDistanceKm { get; set; }

            public decimal TotalActualLiters { get; set; }

            public decimal TotalActualAmount { get; set; }

            public decimal AvgUnitPrice { get; set; }

            public decimal TotalCardAmount { get; set; }

            public decimal TotalCashAmount { get; set; }
        }
    }
}
