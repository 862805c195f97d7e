/*
 * Builds a cash-inflow detail report for a date range by sending two queries in one batch: invoice
 * detail lines dated by their first receipt, and the list of active fee categories. The reader
 * must be consumed in query order, so detail rows are read before fee options. Detail rows are
 * then merged per day, customer, fee and pay-fee type with summed amounts, newest day first.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Extensions;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DbServices;
using System.Data;
using Soldevel.BackEnd.Infrastructures.DbServices.Base;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        public async Task<CashFlowInflowDetailResult> GenerateCashFlowInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // The first query returns one row per invoice detail, dated by the earliest receipt of
            // its invoice within the range, so several receipts do not repeat the detail amounts.
            const string sql = @"
SELECT
    D.PayDate,
    A.Name AS CustomerName,
    C.Id AS FeeId,
    C.Name AS FeeName,
    B.PayFee AS Amount,
    B.PayFeeType AS PayFeeType
FROM FinInvoices AS A
INNER JOIN FinInvoiceDetails AS B ON A.Id = B.InvoiceId
INNER JOIN FinCategories AS C ON B.FeeId = C.Id
INNER JOIN (
    SELECT R.FinInvoiceId, MIN(R.PayDate) AS PayDate
    FROM FinReceipts AS R
    WHERE
        R.CommonStatus = 'Normal'
        AND R.PayDate >= @StartDate
        AND R.PayDate < @EndDate
    GROUP BY R.FinInvoiceId
) AS D ON A.Id = D.FinInvoiceId
WHERE
    A.CommonStatus = 'Normal'
    AND B.CommonStatus = 'Normal'
    AND C.CommonStatus = 'Normal';

SELECT
    C.Id AS FeeId,
    C.Name AS FeeName
FROM FinCategories AS C
WHERE C.CommonStatus = 'Normal'
ORDER BY C.Sort, C.Id;";

            // DateTimeOffset.DateTime keeps the clock time and drops the offset, so a bound of
            // 00:00 at +08:00 is sent as 00:00. The end bound is exclusive.
            using var reader = await _dbQueryService.QueryMultipleAsync(sql, new
            {
                StartDate = DateTime.SpecifyKind(startDate.DateTime, DateTimeKind.Unspecified),
                EndDate = DateTime.SpecifyKind(endDate.DateTime, DateTimeKind.Unspecified)
            });

            // This tuple maps the first result set by column position, so its fields must stay in
            // the first SELECT's column order.
            var rawRows = (await reader.ReadAsync<(
                DateTimeOffset PayDate,
                string CustomerName,
                int FeeId,
                string FeeName,
                decimal Amount,
                OrderFinEnum.PayFeeType PayFeeType)>()).ToList();

            var feeOptions = (await reader.ReadAsync<CashFlowInflowDetailFeeOption>()).ToList();

            // Grouping uses PayDate.Date, so the time of day is discarded. For example, two rows
            // for the same customer, fee and type on one day with amounts 100 and 50 become one
            // row of 150.
            var rows = rawRows
                .GroupBy(a => new
                {
                    PayDate = a.PayDate.Date,
                    a.CustomerName,
                    a.FeeId,
                    a.FeeName,
                    a.PayFeeType
                })
                .Select(a => new CashFlowInflowDetailRow
                {
                    PayDate = a.Key.PayDate,
                    CustomerName = a.Key.CustomerName,
                    FeeId = a.Key.FeeId,
                    FeeName = a.Key.FeeName,
                    Amount = a.Sum(b => b.Amount),
                    PayFeeType = a.Key.PayFeeType,
                    PayFeeTypeName = a.Key.PayFeeType.GetDisplay()
                })
                .OrderByDescending(a => a.PayDate)
                .ThenBy(a => a.Id)
                .ToList();

            // FeeOptions lists every active category, including ones with no rows in the range.
            return new CashFlowInflowDetailResult
            {
                FeeOptions = feeOptions,
                Rows = rows
            };
        }
    }
}
