/*
 * Produces bank-transfer fee reports by running SQL Server stored procedures on the injected
 * connection and mapping each result row to a report object. The sale and customer summaries and
 * their totals share ParseBankTransferByCustomerFilter, which combines the caller's roles with the
 * search predicate into a filter, and AddBankTransferByCustomerFilterParams, which binds that
 * filter to the command. The order detail path builds the same filters inline and adds a stage
 * list derived from a metric name. Paged reports read a TotalRecord column carried on the rows and
 * compute the page count and From/To range from it. The connection is opened on demand and not
 * closed here, and database errors are rethrown wrapped with the procedure name.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders
{
    /// <summary>
    /// Every report goes through the single connection held below, so calls on one instance share
    /// its open state and any command that is still reading.
    /// </summary>
    public class OrderFinReportService : IOrderFinReportService
    {
        /// <summary>
        /// Commands created from this connection are cast to SqlCommand in the summary paths, so it
        /// has to be a SQL Server connection or that cast throws.
        /// </summary>
        private readonly IDbConnection _dbConnection;
        /// <summary>
        /// Used only to fetch the caller's roles, which decide whether results are limited to the
        /// caller as a sale.
        /// </summary>
        private readonly IUserService _userService;

        public OrderFinReportService(
            IDbConnection dbConnection,
            IUserService userService)
        {
            _dbConnection = dbConnection;
            _userService = userService;
        }

        /// <summary>
        /// Task.FromResult runs the whole query on the calling thread before the task exists, so an
        /// exception is thrown straight out of this call rather than stored in a faulted task.
        /// </summary>
        public Task<SmartTableResult<BankTransferSummaryBySaleResult>> GetBankTransferSummaryBySaleAsync(
            SmartTableParam param, int userId) =>
            Task.FromResult(GetBankTransferSummaryBySale(param, userId));

        /// <summary>
        /// Runs synchronously like the paged wrapper and returns an already completed task.
        /// </summary>
        public Task<BankTransferSummaryBySaleTotalsResult> GetBankTransferSummaryBySaleTotalsAsync(
            SmartTableParam param, int userId) =>
            Task.FromResult(GetBankTransferSummaryBySaleTotals(param, userId));

        /// <summary>
        /// Returns one page of per-sale summary rows plus paging metadata, with the row total taken
        /// from the procedure's TotalRecord column.
        /// </summary>
        private SmartTableResult<BankTransferSummaryBySaleResult> GetBankTransferSummaryBySale(
            SmartTableParam param, int userId)
        {
            var result = new List<BankTransferSummaryBySaleResult>();
            double totalRecord = 0;

            // Get pagination parameters
            int pageIndex = param?.Pagination?.PageIndex ?? 1;
            int pageSize = param?.Pagination?.PageSize ?? 25;

            // Validate and set defaults
            if (pageIndex < 1)
                pageIndex = 1;
            // A page size of zero or below falls back to 25, so the page-count division later
            // never divides by zero.
            if (pageSize < 1)
                pageSize = 25;

            // The sort column is passed to the procedure as plain text, and a blank or missing
            // predicate becomes SaleName.
            string sortPredicate = string.IsNullOrWhiteSpace(param?.Sort?.Predicate) ? "SaleName" : param.Sort.Predicate;
            bool sortReverse = param?.Sort?.Reverse ?? false;

            try
            {
                // The filter is built inside the try, so a failure in the role lookup or in
                // casting a search value is also rethrown under this procedure's error message.
                var f = ParseBankTransferByCustomerFilter(param, userId);

                using var command = (SqlCommand)_dbConnection.CreateCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "sp_GetBankTransferSummaryBySale";
                // The six filter parameters are bound first, and the paging and sort parameters
                // are added after them.
                AddBankTransferByCustomerFilterParams(command, f);
                command.Parameters.Add(new SqlParameter("@PageIndex", pageIndex));
                command.Parameters.Add(new SqlParameter("@PageSize", pageSize));
                command.Parameters.Add(new SqlParameter("@SortPredicate", sortPredicate));
                // The flag is sent as the integer 1 or 0.
                command.Parameters.Add(new SqlParameter("@SortReverse", sortReverse ? 1 : 0));

                // The connection is opened only when it is not already open, and it is left open
                // after the read.
                if (_dbConnection.State != System.Data.ConnectionState.Open)
                    _dbConnection.Open();

                using var reader = command.ExecuteReader();
                // The TotalRecord ordinal is looked up once, on the first row; when no rows come
                // back it is never looked up and the total stays 0.
                int? totalRecordOrdinal = null;
                while (reader.Read())
                {
                    if (totalRecordOrdinal == null)
                        totalRecordOrdinal = reader.GetOrdinal("TotalRecord");

                    // NULL names and phone numbers become empty strings, but the numeric columns
                    // are read with no NULL check, so a NULL there throws and lands in the catch
                    // below.
                    var item = new BankTransferSummaryBySaleResult
                    {
                        SaleId = reader.GetInt32(reader.GetOrdinal("SaleId")),
                        SaleName = reader.IsDBNull(reader.GetOrdinal("SaleName")) ? string.Empty : reader.GetString(reader.GetOrdinal("SaleName")),
                        SalePhoneNumber = reader.IsDBNull(reader.GetOrdinal("SalePhoneNumber")) ? string.Empty : reader.GetString(reader.GetOrdinal("SalePhoneNumber")),
                        TotalOrders = reader.GetInt32(reader.GetOrdinal("TotalOrders")),
                        SumTotalFee = reader.GetDecimal(reader.GetOrdinal("SumTotalFee")),
                        TotalTransferFee = reader.GetDecimal(reader.GetOrdinal("TotalTransferFee")),
                        NotCollectAmount = reader.GetDecimal(reader.GetOrdinal("NotCollectAmount")),
                        NotCollectedCount = reader.GetInt32(reader.GetOrdinal("NotCollectedCount")),
                        CreatedBillAmount = reader.GetDecimal(reader.GetOrdinal("CreatedBillAmount")),
                        CountCreatedBill = reader.GetInt32(reader.GetOrdinal("CountCreatedBill")),
                        TotalCollected = reader.GetDecimal(reader.GetOrdinal("TotalCollected")),
                        CountCollected = reader.GetInt32(reader.GetOrdinal("CountCollected")),
                    };

                    totalRecord = Convert.ToDouble(reader.GetValue(totalRecordOrdinal.Value));

                    result.Add(item);
                }
            }
            catch (Exception ex)
            {
                // The original exception is kept as the inner exception, and its message is added
                // after the procedure name.
                throw new Exception("Lỗi khi thực thi stored procedure sp_GetBankTransferSummaryBySale: " + ex.Message, ex);
            }

            // Calculate pagination info
            int numberOfPages = pageSize > 0 ? (int)Math.Ceiling(totalRecord / pageSize) : 0;

            // Example: 51 records with a page size of 25 give ceil(2.04) = 3 pages, and page 3
            // holding one row gives From 51 and To 51; an empty result gives From 0 and To
            // (pageIndex - 1) * pageSize.
            var smartTableResult = new SmartTableResult<BankTransferSummaryBySaleResult>
            {
                Items = result,
                TotalRecord = (int)totalRecord,
                NumberOfPages = numberOfPages,
                From = totalRecord == 0 ? 0 : (pageIndex - 1) * pageSize + 1,
                To = ((pageIndex - 1) * pageSize + result.Count),
                LastPage = numberOfPages
            };

            return smartTableResult;
        }

        /// <summary>
        /// Runs the totals procedure with the same filter as the per-sale page but without paging
        /// or sort parameters, and reads a single row.
        /// </summary>
        private BankTransferSummaryBySaleTotalsResult GetBankTransferSummaryBySaleTotals(
            SmartTableParam param, int userId)
        {
            // When the procedure returns no row, this object is returned as constructed.
            var totals = new BankTransferSummaryBySaleTotalsResult();

            try
            {
                var f = ParseBankTransferByCustomerFilter(param, userId);
                using var command = (SqlCommand)_dbConnection.CreateCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "sp_GetBankTransferSummaryBySaleTotals";
                AddBankTransferByCustomerFilterParams(command, f);

                if (_dbConnection.State != System.Data.ConnectionState.Open)
                    _dbConnection.Open();

                using var reader = command.ExecuteReader();
                // Only the first row is read, and any further rows are ignored.
                if (reader.Read())
                {
                    // None of these columns is checked for NULL, so a NULL aggregate throws and is
                    // rewrapped by the catch.
                    totals.TotalSales = reader.GetInt32(reader.GetOrdinal("TotalSales"));
                    totals.TotalOrders = reader.GetInt32(reader.GetOrdinal("TotalOrders"));
                    totals.SumTotalFee = reader.GetDecimal(reader.GetOrdinal("SumTotalFee"));
                    totals.TotalTransferFee = reader.GetDecimal(reader.GetOrdinal("TotalTransferFee"));
                    totals.NotCollectAmount = reader.GetDecimal(reader.GetOrdinal("NotCollectAmount"));
                    totals.NotCollectedCount = reader.GetInt32(reader.GetOrdinal("NotCollectedCount"));
                    totals.CreatedBillAmount = reader.GetDecimal(reader.GetOrdinal("CreatedBillAmount"));
                    totals.CountCreatedBill = reader.GetInt32(reader.GetOrdinal("CountCreatedBill"));
                    totals.TotalCollected = reader.GetDecimal(reader.GetOrdinal("TotalCollected"));
                    totals.CountCollected = reader.GetInt32(reader.GetOrdinal("CountCollected"));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi thực thi stored procedure sp_GetBankTransferSummaryBySaleTotals: " + ex.Message, ex);
            }

            return totals;
        }

        /// <summary>
        /// Synchronous body wrapped in a completed task, like the per-sale wrapper.
        /// </summary>
        public Task<SmartTableResult<BankTransferSummaryByCustomerResult>> GetBankTransferSummaryByCustomerAsync(
            SmartTableParam param, int userId) =>
            Task.FromResult(GetBankTransferSummaryByCustomer(param, userId));

        /// <summary>
        /// Synchronous body wrapped in a completed task.
        /// </summary>
        public Task<BankTransferSummaryByCustomerTotalsResult> GetBankTransferSummaryByCustomerTotalsAsync(
            SmartTableParam param, int userId) =>
            Task.FromResult(GetBankTransferSummaryByCustomerTotals(param, userId));

        /// <summary>
        /// Holds the filter values shared by the four summary procedures; each null field is sent
        /// to SQL as DBNull.
        /// </summary>
        private class BankTransferByCustomerFilter
        {
            public DateTimeOffset? StartDate { get; set; }
            public DateTimeOffset? EndDate { get; set; }
            public int? CustomerId { get; set; }
            public int? SaleId { get; set; }
            /// <summary>
            /// Comma-separated integers such as "2,5", or null when no status was given.
            /// </summary>
            public string StatusListCsv { get; set; }
            public string PhysicalStatusListCsv { get; set; }
        }

        /// <summary>
        /// Builds the filter from the caller's roles and the dynamic search predicate, and applies
        /// the sale restriction before any search value is read.
        /// </summary>
        private BankTransferByCustomerFilter ParseBankTransferByCustomerFilter(SmartTableParam param, int userId)
        {
            var f = new BankTransferByCustomerFilter();
            // Blocks on the asynchronous role lookup through .Result until the roles arrive.
            var roles = _userService.GetRolesAsync(userId).Result;
            // A role named founder or accountant, in any letter case, gives the caller
            // unrestricted access to all sales.
            bool isFounderOrAccountant = roles.Any(r => r.ToLower().Equals("founder", StringComparison.OrdinalIgnoreCase) || r.ToLower().Equals("accountant", StringComparison.OrdinalIgnoreCase));
            // Any other caller with a positive id is limited to their own SaleId; an id of zero or
            // below gets no restriction from this step.
            if (!isFounderOrAccountant && userId > 0)
                f.SaleId = userId;

            if (param?.Search?.PredicateObject != null)
            {
                // Member access on the predicate object is resolved at run time, so a value that
                // can't be cast fails only when its line runs.
                dynamic search = param.Search.PredicateObject;

                // Dates are applied only when both ends are present, and a single date on its own
                // adds no date filter.
                if (search.StartDate != null && search.EndDate != null)
                {
                    var startDateValue = (DateTimeOffset)search.StartDate;
                    var endDateValue = (DateTimeOffset)search.EndDate;

                    // Both ends are converted to local time and then passed through the StartOfDay
                    // and EndOfDay helpers before being sent.
                    f.StartDate = startDateValue.ToLocalTime().StartOfDay();
                    f.EndDate = endDateValue.ToLocalTime().EndOfDay();
                }

                if (search.CustomerId != null)
                    f.CustomerId = (int)search.CustomerId;

                // A SaleId in the search is honoured only for founders and accountants, so other
                // callers stay limited to their own id whatever they send.
                if (isFounderOrAccountant && search.SaleId != null)
                    f.SaleId = (int)search.SaleId;

                // Only status parsing is guarded, and any exception inside it is swallowed; fields
                // set before the failure remain, for example StatusListCsv kept and
                // PhysicalStatusListCsv left null when a physical status can't be converted.
                try
                {
                    // The Statuses list takes precedence, and the single Status is read only when
                    // Statuses is null; a list whose entries are all null yields no filter and
                    // does not fall back to Status.
                    if (search.Statuses != null)
                    {
                        var list = new List<int>();
                        foreach (var s in search.Statuses)
                        {
                            // Null entries are skipped and the rest are converted, so [1, null,
                            // "3"] becomes "1,3".
                            if (s != null)
                                list.Add(Convert.ToInt32(s));
                        }
                        if (list.Count > 0)
                            f.StatusListCsv = string.Join(",", list);
                    }
                    else if (search.Status != null)
                    {
                        f.StatusListCsv = Convert.ToInt32(search.Status).ToString();
                    }

                    // Follows the same rule as statuses: the list first, then the single
                    // PhysicalStatus only when the list is null.
                    if (search.PhysicalStatuses != null)
                    {
                        var list = new List<int>();
                        foreach (var s in search.PhysicalStatuses)
                        {
                            if (s != null)
                                list.Add(Convert.ToInt32(s));
                        }
                        if (list.Count > 0)
                            f.PhysicalStatusListCsv = string.Join(",", list);
                    }
                    else if (search.PhysicalStatus != null)
                    {
                        f.PhysicalStatusListCsv = Convert.ToInt32(search.PhysicalStatus).ToString();
                    }
                }
                catch
                {
                }
            }

            return f;
        }

        /// <summary>
        /// Binds the six filter parameters that every summary and totals procedure receives under
        /// these exact names, with each null sent as DBNull.
        /// </summary>
        private static void AddBankTransferByCustomerFilterParams(SqlCommand command, BankTransferByCustomerFilter f)
        {
            command.Parameters.Add(new SqlParameter("@StartDate", (object)f.StartDate ?? DBNull.Value));
            command.Parameters.Add(new SqlParameter("@EndDate", (object)f.EndDate ?? DBNull.Value));
            command.Parameters.Add(new SqlParameter("@CustomerId", (object)f.CustomerId ?? DBNull.Value));
            command.Parameters.Add(new SqlParameter("@SaleId", (object)f.SaleId ?? DBNull.Value));
            command.Parameters.Add(new SqlParameter("@StatusList", (object)f.StatusListCsv ?? DBNull.Value));
            command.Parameters.Add(new SqlParameter("@PhysicalStatusList", (object)f.PhysicalStatusListCsv ?? DBNull.Value));
        }

        /// <summary>
        /// Mirrors the per-sale page but groups by customer and reads customer columns; the default
        /// sort is CustomerName.
        /// </summary>
        private SmartTableResult<BankTransferSummaryByCustomerResult> GetBankTransferSummaryByCustomer(
            SmartTableParam param, int userId)
        {
            var result = new List<BankTransferSummaryByCustomerResult>();
            double totalRecord = 0;

            int pageIndex = param?.Pagination?.PageIndex ?? 1;
            int pageSize = param?.Pagination?.PageSize ?? 25;
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 25;

            // A blank predicate defaults to CustomerName.
            string sortPredicate = string.IsNullOrWhiteSpace(param?.Sort?.Predicate) ? "CustomerName" : param.Sort.Predicate;
            bool sortReverse = param?.Sort?.Reverse ?? false;

            try
            {
                // Built inside the try, so role lookup and cast failures are also reported under
                // this procedure's name.
                var f = ParseBankTransferByCustomerFilter(param, userId);
                using var command = (SqlCommand)_dbConnection.CreateCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "sp_GetBankTransferSummaryByCustomer";
                AddBankTransferByCustomerFilterParams(command, f);
                command.Parameters.Add(new SqlParameter("@PageIndex", pageIndex));
                command.Parameters.Add(new SqlParameter("@PageSize", pageSize));
                command.Parameters.Add(new SqlParameter("@SortPredicate", sortPredicate));
                command.Parameters.Add(new SqlParameter("@SortReverse", sortReverse ? 1 : 0));

                if (_dbConnection.State != System.Data.ConnectionState.Open)
                    _dbConnection.Open();

                // The reader is read to the end before the method returns, and the using
                // declaration disposes it on the way out.
                using var reader = command.ExecuteReader();
                int? totalRecordOrdinal = null;
                while (reader.Read())
                {
                    if (totalRecordOrdinal == null)
                        totalRecordOrdinal = reader.GetOrdinal("TotalRecord");

                    var item = new BankTransferSummaryByCustomerResult
                    {
                        CustomerId = reader.GetInt32(reader.GetOrdinal("CustomerId")),
                        CustomerName = reader.IsDBNull(reader.GetOrdinal("CustomerName")) ? string.Empty : reader.GetString(reader.GetOrdinal("CustomerName")),
                        CustomerPhoneNumber = reader.IsDBNull(reader.GetOrdinal("CustomerPhoneNumber")) ? string.Empty : reader.GetString(reader.GetOrdinal("CustomerPhoneNumber")),
                        TotalOrders = reader.GetInt32(reader.GetOrdinal("TotalOrders")),
                        SumTotalFee = reader.GetDecimal(reader.GetOrdinal("SumTotalFee")),
                        TotalTransferFee = reader.GetDecimal(reader.GetOrdinal("TotalTransferFee")),
                        NotCollectAmount = reader.GetDecimal(reader.GetOrdinal("NotCollectAmount")),
                        NotCollectedCount = reader.GetInt32(reader.GetOrdinal("NotCollectedCount")),
                        CreatedBillAmount = reader.GetDecimal(reader.GetOrdinal("CreatedBillAmount")),
                        CountCreatedBill = reader.GetInt32(reader.GetOrdinal("CountCreatedBill")),
                        TotalCollected = reader.GetDecimal(reader.GetOrdinal("TotalCollected")),
                        CountCollected = reader.GetInt32(reader.GetOrdinal("CountCollected")),
                    };

                    // The last row's TotalRecord wins, and it stays 0 when there are no rows.
                    totalRecord = Convert.ToDouble(reader.GetValue(totalRecordOrdinal.Value));
                    result.Add(item);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi thực thi stored procedure sp_GetBankTransferSummaryByCustomer: " + ex.Message, ex);
            }

            // Example: 100 records with a page size of 25 give exactly 4 pages.
            int numberOfPages = pageSize > 0 ? (int)Math.Ceiling(totalRecord / pageSize) : 0;

            // From is 0 only when there are no records; To counts the rows actually returned, so a
            // short last page ends at the real count.
            return new SmartTableResult<BankTransferSummaryByCustomerResult>
            {
                Items = result,
                TotalRecord = (int)totalRecord,
                NumberOfPages = numberOfPages,
                From = totalRecord == 0 ? 0 : (pageIndex - 1) * pageSize + 1,
                To = (pageIndex - 1) * pageSize + result.Count,
                LastPage = numberOfPages
            };
        }

        /// <summary>
        /// Customer totals read from a single row with the shared filter and no paging.
        /// </summary>
        private BankTransferSummaryByCustomerTotalsResult GetBankTransferSummaryByCustomerTotals(
            SmartTableParam param, int userId)
        {
            var totals = new BankTransferSummaryByCustomerTotalsResult();

            try
            {
                var f = ParseBankTransferByCustomerFilter(param, userId);
                using var command = (SqlCommand)_dbConnection.CreateCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "sp_GetBankTransferSummaryByCustomerTotals";
                AddBankTransferByCustomerFilterParams(command, f);

                if (_dbConnection.State != System.Data.ConnectionState.Open)
                    _dbConnection.Open();

                using var reader = command.ExecuteReader();
                // With no row, the totals keep their default values.
                if (reader.Read())
                {
                    // The count column is TotalCustomers here, where the per-sale totals read
                    // TotalSales.
                    totals.TotalCustomers = reader.GetInt32(reader.GetOrdinal("TotalCustomers"));
                    totals.TotalOrders = reader.GetInt32(reader.GetOrdinal("TotalOrders"));
                    totals.SumTotalFee = reader.GetDecimal(reader.GetOrdinal("SumTotalFee"));
                    totals.TotalTransferFee = reader.GetDecimal(reader.GetOrdinal("TotalTransferFee"));
                    totals.NotCollectAmount = reader.GetDecimal(reader.GetOrdinal("NotCollectAmount"));
                    totals.NotCollectedCount = reader.GetInt32(reader.GetOrdinal("NotCollectedCount"));
                    totals.CreatedBillAmount = reader.GetDecimal(reader.GetOrdinal("CreatedBillAmount"));
                    totals.CountCreatedBill = reader.GetInt32(reader.GetOrdinal("CountCreatedBill"));
                    totals.TotalCollected = reader.GetDecimal(reader.GetOrdinal("TotalCollected"));
                    totals.CountCollected = reader.GetInt32(reader.GetOrdinal("CountCollected"));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Lỗi khi thực thi stored procedure sp_GetBankTransferSummaryByCustomerTotals: " + ex.Message, ex);
            }

            return totals;
        }

        /// <summary>
        /// The metric is trimmed and lower-cased before matching, so " Collected " selects the same
        /// stage as "collected"; null, empty or unknown metrics return null and send no stage
        /// filter.
        /// </summary>
        private static string? MapMetricToStageCsv(string? metric)
        {
            var m = (metric ?? string.Empty).Trim().ToLowerInvariant();
            switch (m)
            {
                case "notcollected": return "1";
                case "createdbill": return "4";
                case "collected": return "9";
                default: return null;
            }
        }

        /// <summary>
        /// Matches metric names the same way as the stage mapping and returns a display label, with
        /// "Tat ca" for null or unknown metrics.
        /// </summary>
        private static string MapMetricToLabel(string? metric)
        {
            var m = (metric ?? string.Empty).Trim().ToLowerInvariant();
            switch (m)
            {
                case "notcollected": return "Chua thu";
                case "createdbill": return "Da tao phieu";
                case "collected": return "Da thu";
                default: return "Tat ca";
            }
        }

        /// <summary>
        /// Returns one page of order rows for the bank-transfer report; only the role lookup is
        /// awaited, and the query itself runs synchronously.
        /// </summary>
        public async Task<SmartTableResult<BankTransferOrderDetailResult>> GetBankTransferOrdersDetailAsync(
            SmartTableParam param, int userId)
        {
            var items = new List<BankTransferOrderDetailResult>();
            double totalRecord = 0;
            // Stays null unless the search names a metric, and it is mapped to a stage list
            // further down.
            string? activeMetric = null;

            int pageIndex = param?.Pagination?.PageIndex ?? 1;
            int pageSize = param?.Pagination?.PageSize ?? 25;
            if (pageIndex < 1) pageIndex = 1;
            if (pageSize < 1) pageSize = 25;
            string sortPredicate = string.IsNullOrWhiteSpace(param?.Sort?.Predicate) ? "OrderDate" : param.Sort.Predicate;
            // The sort defaults to OrderDate with reverse set to true, unlike the summaries, which
            // default reverse to false.
            bool sortReverse = param?.Sort?.Reverse ?? true;

            DateTimeOffset? filterStart = null;
            DateTimeOffset? filterEnd = null;
            int? filterCustomerId = null;
            int? filterSaleId = null;
            string? filterStatusCsv = null;
            string? filterPhysicalStatusCsv = null;

            // The role lookup is awaited here instead of blocking, and the name check compares
            // case-insensitively without lower-casing first.
            var roles = await _userService.GetRolesAsync(userId);
            bool isFounderOrAccountant = roles.Any(r =>
                r.Equals("founder", StringComparison.OrdinalIgnoreCase) ||
                r.Equals("accountant", StringComparison.OrdinalIgnoreCase));

            // Non-privileged callers with a positive id are restricted to their own sale id, as in
            // the shared filter.
            if (!isFounderOrAccountant && userId > 0)
                filterSaleId = userId;

            if (param?.Search?.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;

                // Any metric value is converted to text, and unknown names are dropped later by
                // the stage mapping.
                if (search.Metric != null)
                    activeMetric = Convert.ToString(search.Metric);

                // Both dates must be present, and they are widened to day bounds in local time as
                // in the shared filter.
                if (search.StartDate != null && search.EndDate != null)
                {
                    var startDateValue = (DateTimeOffset)search.StartDate;
                    var endDateValue = (DateTimeOffset)search.EndDate;
                    filterStart = startDateValue.ToLocalTime().StartOfDay();
                    filterEnd = endDateValue.ToLocalTime().EndOfDay();
                }

                if (search.CustomerId != null)
                    filterCustomerId = (int)search.CustomerId;

                // A search SaleId overrides the default only for founders and accountants.
                if (isFounderOrAccountant && search.SaleId != null)
                    filterSaleId = (int)search.SaleId;

                // Only the Statuses and PhysicalStatuses lists are read here, with no fallback to
                // a single Status; a conversion error is swallowed and keeps whatever was set
                // before it.
                try
                {
                    if (search.Statuses != null)
                    {
                        var list = new List<int>();
                        foreach (var s in search.Statuses)
                            if (s != null) list.Add(Convert.ToInt32(s));
                        if (list.Count > 0)
                            filterStatusCsv = string.Join(",", list);
                    }

                    if (search.PhysicalStatuses != null)
                    {
                        var list = new List<int>();
                        foreach (var s in search.PhysicalStatuses)
                            if (s != null) list.Add(Convert.ToInt32(s));
                        if (list.Count > 0)
                            filterPhysicalStatusCsv = string.Join(",", list);
                    }
                }
                catch { }
            }

            // A null or unrecognised metric leaves @StageList as DBNull.
            string? stageCsv = activeMetric != null ? MapMetricToStageCsv(activeMetric) : null;

            try
            {
                // The command is not cast here; the SqlParameter objects are added through the
                // IDbCommand parameter collection.
                using var command = _dbConnection.CreateCommand();
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandText = "sp_GetBankTransferOrdersDetail";
                command.Parameters.Add(new SqlParameter("@StartDate", (object?)filterStart ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@EndDate", (object?)filterEnd ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@CustomerId", (object?)filterCustomerId ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@SaleId", (object?)filterSaleId ?? DBNull.Value));
                // Of all the procedures in this service, only this one takes a stage list.
                command.Parameters.Add(new SqlParameter("@StageList", (object?)stageCsv ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@StatusList", (object?)filterStatusCsv ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@PhysicalStatusList", (object?)filterPhysicalStatusCsv ?? DBNull.Value));
                command.Parameters.Add(new SqlParameter("@PageIndex", pageIndex));
                command.Parameters.Add(new SqlParameter("@PageSize", pageSize));
                command.Parameters.Add(new SqlParameter("@SortPredicate", sortPredicate));
                command.Parameters.Add(new SqlParameter("@SortReverse", sortReverse ? 1 : 0));

                if (_dbConnection.State != System.Data.ConnectionState.Open)
                    _dbConnection.Open();

                using var reader = command.ExecuteReader();
                int? totalRecordOrdinal = null;
                while (reader.Read())
                {
                    // The TotalRecord ordinal is resolved once, and the total is read before the
                    // row is mapped.
                    if (totalRecordOrdinal == null)
                        totalRecordOrdinal = reader.GetOrdinal("TotalRecord");

                    totalRecord = Convert.ToDouble(reader.GetValue(totalRecordOrdinal.Value));

                    // Columns are read by name, and `as string` turns DBNull into null, so text
                    // fields come back null here where the summaries use empty strings; NULL
                    // numbers become 0.
                    items.Add(new BankTransferOrderDetailResult
                    {
                        OrderCode = reader["OrderCode"] as string,
                        PartnerCode = reader["PartnerCode"] as string,
                        SaleName = reader["SaleName"] as string,
                        SalePhoneNumber = reader["SalePhoneNumber"] as string,
                        CustomerName = reader["CustomerName"] as string,
                        CustomerPhoneNumber = reader["CustomerPhoneNumber"] as string,
                        TransferFee = reader["TransferFee"] != DBNull.Value ? Convert.ToDecimal(reader["TransferFee"]) : 0,
                        TotalFee = reader["TotalFee"] != DBNull.Value ? Convert.ToDecimal(reader["TotalFee"]) : 0,
                        TransferFeeStage = reader["TransferFeeStage"] != DBNull.Value ? Convert.ToInt32(reader["TransferFeeStage"]) : 0,
                        OrderStatus = reader["OrderStatus"] != DBNull.Value ? Convert.ToInt32(reader["OrderStatus"]) : 0,
                        OrderPhysicalStatus = reader["OrderPhysicalStatus"] != DBNull.Value ? Convert.ToInt32(reader["OrderPhysicalStatus"]) : 0,
                        OrderDate = reader["OrderDate"] == DBNull.Value ? null : (DateTimeOffset?)reader["OrderDate"],
                        DeliveryDate = reader["DeliveryDate"] == DBNull.Value ? null : (DateTimeOffset?)reader["DeliveryDate"],
                        SenderName = reader["SenderName"] as string,
                        SenderPhone = reader["SenderPhone"] as string,
                        ReceiverName = reader["ReceiverName"] as string,
                        ReceiverPhone = reader["ReceiverPhone"] as string,
                        Note = reader["Note"] as string,
                    });
                }
            }
            catch (Exception ex)
            {
                // Every failure in the query or the mapping is rethrown with this procedure's name
                // and the original as the inner exception.
                throw new Exception("Lỗi khi thực thi stored procedure sp_GetBankTransferOrdersDetail: " + ex.Message, ex);
            }

            // Example: 7 records with a page size of 5 give 2 pages, and page 2 then spans From 6
            // to To 7.
            int numberOfPages = pageSize > 0 ? (int)Math.Ceiling(totalRecord / pageSize) : 0;

            // This uses the same paging arithmetic as the summaries, so an empty result reports
            // TotalRecord 0, zero pages and From 0.
            return new SmartTableResult<BankTransferOrderDetailResult>
            {
                Items = items,
                TotalRecord = (int)totalRecord,
                NumberOfPages = numberOfPages,
                From = totalRecord == 0 ? 0 : (pageIndex - 1) * pageSize + 1,
                To = (pageIndex - 1) * pageSize + items.Count,
                LastPage = numberOfPages
            };
        }
    }
}
