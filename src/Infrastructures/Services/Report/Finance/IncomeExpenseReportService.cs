/*
 * Builds a day-by-day income and expense report from the transaction rows a stored procedure
 * returns. GetIncomeExpenseReportAsync first checks the date range and runs the procedure. It then
 * makes one "yyyy-MM-dd" column key per calendar day and hands the rows to BuildReportMatrix,
 * which splits them by direction into an income block, an expense block and a closing net row.
 * Each block ends in a total row whose label string is later looked up by CreateNetAmountRow and
 * CalculateTotals, so those labels must match exactly across the methods. Every row's DailyAmounts
 * uses the same column keys, and each row's Total is the sum of its daily values.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finance
{
    public class IncomeExpenseReportService : IIncomeExpenseReportService
    {
        /// <summary>
        /// The connection is used as given and is neither opened nor disposed here; Dapper's
        /// QueryAsync opens a closed connection for the duration of the call.
        /// </summary>
        private readonly IDbConnection _dbConnection;

        public IncomeExpenseReportService(IDbConnection dbConnection)
        {
            _dbConnection = dbConnection;
        }

        /// <summary>
        /// Always returns a result rather than throwing. A reversed or too-long range gives TERM
        /// with a message. Any exception during the query or the building steps gives ERROR
        /// carrying the exception text. Otherwise the result is SUCCESS with date columns, rows and
        /// totals filled.
        /// </summary>
        public async Task<IncomeExpenseReportResult> GetIncomeExpenseReportAsync(IncomeExpenseReportRequest request, int userId)
        {
            var result = new IncomeExpenseReportResult
            {
                FromDate = request.FromDate,
                ToDate = request.ToDate,
                Result = Result.SUCCESS
            };

            try
            {
                // Validate dates
                if (request.FromDate > request.ToDate)
                {
                    result.Result = Result.TERM;
                    result.Message = "Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc";
                    return result;
                }

                // TotalDays is fractional and counts the time of day, so a range of exactly 365
                // days passes while 365 days and a few hours fails; a passing range yields at most
                // 366 date columns.
                var daysDiff = (request.ToDate - request.FromDate).TotalDays;
                if (daysDiff > 365)
                {
                    result.Result = Result.TERM;
                    result.Message = "Khoảng thời gian không được vượt quá 1 năm";
                    return result;
                }

                // Execute SQL to get report data
                var parameters = new DynamicParameters();
                parameters.Add("FromDate", request.FromDate);
                parameters.Add("ToDate", request.ToDate);

                // The name is run as a stored procedure, with FromDate and ToDate passed as named
                // parameters.
                var sql = @"sp_GetIncomeExpenseReport";
                var reportData = (await _dbConnection.QueryAsync<TransactionReportRow>(
                    sql,
                    parameters,
                    commandType: CommandType.StoredProcedure
                )).ToList();

                // Generate date columns
                result.DateColumns = GenerateDateColumns(request.FromDate, request.ToDate);

                // Build report matrix
                result.Rows = BuildReportMatrix(reportData, result.DateColumns);

                // Calculate totals
                CalculateTotals(result);

                result.Message = "Lấy báo cáo thành công";
            }
            catch (Exception ex)
            {
                // DateColumns and Rows keep whatever was assigned before the failure, so a caller
                // should check Result before reading them.
                result.Result = Result.ERROR;
                result.Message = $"Lỗi khi tạo báo cáo: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Walks from the date part of from to the date part of to, inclusive, so times of day are
        /// ignored: a start late on one day and an end early two days later still give three keys.
        /// Equal dates give one key.
        /// </summary>
        private List<string> GenerateDateColumns(DateTimeOffset from, DateTimeOffset to)
        {
            var dateColumns = new List<string>();
            var currentDate = from.Date;

            while (currentDate <= to.Date)
            {
                dateColumns.Add(currentDate.ToString("yyyy-MM-dd"));
                currentDate = currentDate.AddDays(1);
            }

            return dateColumns;
        }

        /// <summary>
        /// Both blocks are always present, because a direction with no rows gets a zero-filled
        /// total row instead. Rows whose TransactionDirection is neither of the two matched strings
        /// are dropped. The net row is computed from the rows already added, so it must be appended
        /// last.
        /// </summary>
        private List<IncomeExpenseReportRowItem> BuildReportMatrix(List<TransactionReportRow> data, List<string> dateColumns)
        {
            var rows = new List<IncomeExpenseReportRowItem>();

            // Separate income and expense data
            var incomeData = data.Where(d => d.TransactionDirection == "Income").ToList();
            var expenseData = data.Where(d => d.TransactionDirection == "Outcome").ToList();

            // Add income section
            if (incomeData.Any())
            {
                rows.AddRange(BuildIncomeRows(incomeData, dateColumns));
            }
            else
            {
                // Uses the same label as the total row in BuildIncomeRows, so the net row and
                // CalculateTotals find the income total either way.
                rows.Add(CreateEmptyTotalRow("Tổng thu", dateColumns, "Income"));
            }

            // Add expense section
            if (expenseData.Any())
            {
                rows.AddRange(BuildExpenseRows(expenseData, dateColumns));
            }
            else
            {
                rows.Add(CreateEmptyTotalRow("Tổng chi", dateColumns, "Expense"));
            }

            // Add net row
            rows.Add(CreateNetAmountRow(rows, dateColumns));

            return rows;
        }

        /// <summary>
        /// Groups by name and level together, so one name appearing at two levels gives two rows;
        /// the groups are sorted by name only. Each category row gets a value for every date
        /// column, zero on days without transactions, and the block's total row is appended after
        /// them.
        /// </summary>
        private List<IncomeExpenseReportRowItem> BuildIncomeRows(List<TransactionReportRow> incomeData, List<string> dateColumns)
        {
            var rows = new List<IncomeExpenseReportRowItem>();

            // Group by category
            var groupedByCategory = incomeData
                .GroupBy(d => new { d.CategoryName, d.Level })
                .OrderBy(g => g.Key.CategoryName);

            foreach (var categoryGroup in groupedByCategory)
            {
                var row = new IncomeExpenseReportRowItem
                {
                    CategoryName = categoryGroup.Key.CategoryName,
                    Level = categoryGroup.Key.Level,
                    RowType = "Income",
                    DailyAmounts = new Dictionary<string, decimal>()
                };

                // Add daily amounts
                foreach (var dateCol in dateColumns)
                {
                    // Parsing the key back gives a midnight DateTime, which is compared with the
                    // date part of each ReportDate; for example, two rows of 100 and 50 on the
                    // same day give 150 under that key.
                    var dateValue = DateTime.Parse(dateCol);
                    var amount = categoryGroup
                        .Where(d => d.ReportDate.Date == dateValue)
                        .Sum(d => d.Amount);
                    row.DailyAmounts[dateCol] = amount;
                }

                // Only amounts dated on a column day reach Total; a transaction dated outside the
                // columns is not counted.
                row.Total = row.DailyAmounts.Values.Sum();
                rows.Add(row);
            }

            // Add total row
            rows.Add(CreateTotalRow("Tổng thu", rows, dateColumns, "Income"));

            return rows;
        }

        /// <summary>
        /// The category matched by that exact name is pulled out of the tree and placed first at
        /// level 0, so it is counted once. The remaining categories follow in tree order. The total
        /// row then sums every row tagged Expense above it, at all levels.
        /// </summary>
        private List<IncomeExpenseReportRowItem> BuildExpenseRows(List<TransactionReportRow> expenseData, List<string> dateColumns)
        {
            var rows = new List<IncomeExpenseReportRowItem>();

            // Special handling for "Chi phí đối soát"
            var chiPhiDoiSoatData = expenseData.Where(d => d.CategoryName == "Chi phí đối soát").ToList();
            var otherData = expenseData.Where(d => d.CategoryName != "Chi phí đối soát").ToList();

            // Add Chi phí đối soát first if exists
            if (chiPhiDoiSoatData.Any())
            {
                rows.Add(BuildSingleCategoryRow("Chi phí đối soát", chiPhiDoiSoatData, dateColumns, level: 0));
            }

            // Add other categories with tree structure
            if (otherData.Any())
            {
                rows.AddRange(BuildExpenseTreeRows(otherData, dateColumns));
            }

            // Add total row
            rows.Add(CreateTotalRow("Tổng chi", rows, dateColumns, "Expense"));

            return rows;
        }

        private IncomeExpenseReportRowItem BuildSingleCategoryRow(string categoryName, List<TransactionReportRow> data, List<string> dateColumns, int level)
        {
            var row = new IncomeExpenseReportRowItem
            {
                CategoryName = categoryName,
                Level = level,
                RowType = "Expense",
                DailyAmounts = new Dictionary<string, decimal>()
            };

            foreach (var dateCol in dateColumns)
            {
                var dateValue = DateTime.Parse(dateCol);
                var amount = data
                    .Where(d => d.ReportDate.Date == dateValue)
                    .Sum(d => d.Amount);
                row.DailyAmounts[dateCol] = amount;
            }

            row.Total = row.DailyAmounts.Values.Sum();
            return row;
        }

        /// <summary>
        /// Distinct compares the anonymous type by value over all five fields. The ordering is by
        /// level, then DisplayOrder, then name, so every level-0 row comes before any level-1 row
        /// rather than children following their parent.
        /// </summary>
        private List<IncomeExpenseReportRowItem> BuildExpenseTreeRows(List<TransactionReportRow> data, List<string> dateColumns)
        {
            var rows = new List<IncomeExpenseReportRowItem>();
            
            // Collect distinct categories ordered by level and display order
            var allCategories = data
                .Select(d => new { d.CostCategoryId, d.CategoryName, d.ParentId, d.Level, d.DisplayOrder })
                .Distinct()
                .OrderBy(c => c.Level)
                .ThenBy(c => c.DisplayOrder)
                .ThenBy(c => c.CategoryName);

            foreach (var category in allCategories)
            {
                // Matches on CostCategoryId alone, so two distinct entries sharing an id each
                // receive the full amounts for that id.
                var categoryData = data.Where(d => d.CostCategoryId == category.CostCategoryId).ToList();
                
                var row = new IncomeExpenseReportRowItem
                {
                    CategoryId = category.CostCategoryId,
                    CategoryName = category.CategoryName,
                    ParentId = category.ParentId,
                    Level = category.Level,
                    RowType = "Expense",
                    DailyAmounts = new Dictionary<string, decimal>()
                };

                foreach (var dateCol in dateColumns)
                {
                    var dateValue = DateTime.Parse(dateCol);
                    var amount = categoryData
                        .Where(d => d.ReportDate.Date == dateValue)
                        .Sum(d => d.Amount);
                    row.DailyAmounts[dateCol] = amount;
                }

                row.Total = row.DailyAmounts.Values.Sum();
                rows.Add(row);
            }

            return rows;
        }

        /// <summary>
        /// Sums only the rows whose RowType equals rowType. Rows tagged "Total" are therefore never
        /// added in, and a key missing from a row counts as zero.
        /// </summary>
        private IncomeExpenseReportRowItem CreateTotalRow(string name, List<IncomeExpenseReportRowItem> rows, List<string> dateColumns, string rowType)
        {
            var totalRow = new IncomeExpenseReportRowItem
            {
                CategoryName = name,
                Level = 0,
                RowType = "Total",
                DailyAmounts = new Dictionary<string, decimal>()
            };

            foreach (var dateCol in dateColumns)
            {
                // For example, two income rows holding 100 and 30 for one day give 130 for that
                // day's key.
                var total = rows
                    .Where(r => r.RowType == rowType)
                    .Sum(r => r.DailyAmounts.ContainsKey(dateCol) ? r.DailyAmounts[dateCol] : 0);
                totalRow.DailyAmounts[dateCol] = total;
            }

            totalRow.Total = totalRow.DailyAmounts.Values.Sum();
            return totalRow;
        }

        /// <summary>
        /// Produces the same row shape as CreateTotalRow, tagged Total, with zero for every date
        /// and a zero Total, so later lookups by label treat it the same way.
        /// </summary>
        private IncomeExpenseReportRowItem CreateEmptyTotalRow(string name, List<string> dateColumns, string rowType)
        {
            var row = new IncomeExpenseReportRowItem
            {
                CategoryName = name,
                Level = 0,
                RowType = "Total",
                DailyAmounts = new Dictionary<string, decimal>()
            };

            foreach (var dateCol in dateColumns)
            {
                row.DailyAmounts[dateCol] = 0;
            }

            row.Total = 0;
            return row;
        }

        /// <summary>
        /// Each day's value is the income total minus the expense total; for example, 200 in and 75
        /// out gives 125. A total row that is absent, or that lacks a key, counts as zero. The
        /// row's Total is the sum of the daily differences.
        /// </summary>
        private IncomeExpenseReportRowItem CreateNetAmountRow(List<IncomeExpenseReportRowItem> allRows, List<string> dateColumns)
        {
            var netRow = new IncomeExpenseReportRowItem
            {
                CategoryName = "Chênh lệch (Thu - Chi)",
                Level = 0,
                RowType = "Net",
                DailyAmounts = new Dictionary<string, decimal>()
            };

            // Both rows are found by exact label, and the first matching row in the list is the
            // one used.
            var totalIncome = allRows.FirstOrDefault(r => r.CategoryName == "Tổng thu");
            var totalExpense = allRows.FirstOrDefault(r => r.CategoryName == "Tổng chi");

            foreach (var dateCol in dateColumns)
            {
                var income = totalIncome?.DailyAmounts.ContainsKey(dateCol) == true ? totalIncome.DailyAmounts[dateCol] : 0;
                var expense = totalExpense?.DailyAmounts.ContainsKey(dateCol) == true ? totalExpense.DailyAmounts[dateCol] : 0;
                netRow.DailyAmounts[dateCol] = income - expense;
            }

            netRow.Total = netRow.DailyAmounts.Values.Sum();
            return netRow;
        }

        /// <summary>
        /// Reads Total from the two labelled total rows in the finished rows and derives NetAmount
        /// from them. This equals the net row's Total, since both come from the same daily sums.
        /// </summary>
        private void CalculateTotals(IncomeExpenseReportResult result)
        {
            var totalIncomeRow = result.Rows.FirstOrDefault(r => r.CategoryName == "Tổng thu");
            var totalExpenseRow = result.Rows.FirstOrDefault(r => r.CategoryName == "Tổng chi");

            result.TotalIncome = totalIncomeRow?.Total ?? 0;
            result.TotalExpense = totalExpenseRow?.Total ?? 0;
            result.NetAmount = result.TotalIncome - result.TotalExpense;
        }
    }
}
