/*
 * Builds a 13-week cash-flow forecast for a GET on "forecast". It averages the weekly order fee
 * and collect amounts from the last 28 days into one flat inflow estimate. For each future week it
 * then sums the pending loan schedule amounts and the unpaid fuel card balances due in that week.
 * Each week becomes an anonymous row, and the list is returned as 200 OK; any exception becomes a
 * 500 response carrying the exception and inner messages.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Net;

namespace Soldevel.BackEnd.Controllers.Finance
{
    public partial class FinanceDashboardController : ControllerBase
    {
        [HttpGet("forecast")]
        public async Task<IActionResult> GetFinancialForecast()
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var fourWeeksAgo = now.AddDays(-28);

                // 🟡 Fetch 4 weeks of OrderFin records
                var finRecords = await _orderFinRepository.Query()
                    .Include(x => x.Order)
                    .Where(x => x.Order != null &&
                                x.Order.CreatedTime.HasValue &&
                                x.Order.CreatedTime.Value >= fourWeeksAgo)
                    .Select(x => new
                    {
                        x.CollectAmount,
                        x.TotalFee,
                        x.Order.CreatedTime
                    })
                    .ToListAsync();

                // Buckets records by whole weeks elapsed: an order created 10 days ago has Days
                // 10, and 10/7 = 1, so it lands in offset 1; one exactly 28 days old lands in
                // offset 4. Weeks with no orders produce no group, so the averages below divide
                // only by weeks that had records.
                var grouped = finRecords
                    .Where(x => x.CreatedTime.HasValue)
                    .GroupBy(x => (now - x.CreatedTime.Value).Days / 7)
                    .Select(g => new
                    {
                        WeekOffset = g.Key,
                        CodInflow = g.Sum(x => x.CollectAmount),
                        FeeInflow = g.Sum(x => x.TotalFee)
                    })
                    .ToList();

                // 🎯 Mean weekly inflow
                var codInflow = grouped.Any()
                    ? grouped.Average(w => w.CodInflow)
                    : 0;

                // With no records in the window both averages fall back to 0, so every forecast
                // week then shows only outflows.
                var feeInflow = grouped.Any()
                    ? grouped.Average(w => w.FeeInflow)
                    : 0;

                var forecastTable = new List<object>();

                // i runs from 0 to 12 inclusive, giving 13 rows with week 1 starting now. Each
                // window is half-open [weekStart, weekEnd), so a due date on a boundary counts in
                // one week only.
                for (int i = 0; i <= 12; i++)
                {
                    var weekStart = now.AddDays(i * 7);
                    var weekEnd = weekStart.AddDays(7);

                    // The nullable cast lets SumAsync yield null for a week with no matches, which
                    // ?? turns into 0.
                    var expectedBankLoanPayment = await _scheduleRepository.Query()
                        .Where(x => x.Status == LoanPaymentStatus.Pending &&
                                    x.DueDate >= weekStart &&
                                    x.DueDate < weekEnd)
                        .SumAsync(x => (decimal?)x.TotalAmount) ?? 0;

                    // Counts only the unpaid remainder, TotalCharges minus PaidAmount, of
                    // statements that are still pending, partly paid or overdue.
                    var expectedFuelOutflow = await _fuelStatementRepository.Query()
                        .Where(x => (x.Status == FuelCardStatementStatus.Pending ||
                                     x.Status == FuelCardStatementStatus.PartiallyPaid ||
                                     x.Status == FuelCardStatementStatus.Overdue) &&
                                    x.DueDate >= weekStart &&
                                    x.DueDate < weekEnd)
                        .SumAsync(x => (decimal?)(x.TotalCharges - x.PaidAmount)) ?? 0;

                    // COD payout is set equal to COD inflow, so the two cancel in net. For
                    // example, fee 500, COD 2000, loan 300 and fuel 100 give inflow 2500, outflow
                    // 2400 and net 100.
                    var codPayout = codInflow;
                    var outflow = expectedBankLoanPayment + expectedFuelOutflow + codPayout;
                    var inflow = feeInflow + codInflow;
                    var net = inflow - outflow;

                    // Only the averaged and derived figures are rounded to whole units; the loan
                    // and fuel sums are passed through as summed. Dates show as day/month.
                    forecastTable.Add(new
                    {
                        Week = i + 1,
                        From = weekStart.ToString("dd/MM"),
                        To = weekEnd.ToString("dd/MM"),

                        ExpectedFeeInflow = Math.Round(feeInflow, 0),
                        ExpectedCODInflow = Math.Round(codInflow, 0),
                        ExpectedInflow = Math.Round(inflow, 0),

                        ExpectedBankLoanPayment = expectedBankLoanPayment,
                        ExpectedFuelOutflow = expectedFuelOutflow,
                        ExpectedCODPayout = Math.Round(codPayout, 0),
                        ExpectedOutflow = Math.Round(outflow, 0),

                        NetCashMovement = Math.Round(net, 0)
                    });
                }

                return Ok(forecastTable);
            }
            catch (Exception ex)
            {
                return StatusCode((int)HttpStatusCode.InternalServerError,
                    new { Message = ex.Message, Inner = ex.InnerException?.Message });
            }
        }
    }
}
