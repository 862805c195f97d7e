/*
 * Builds one JSON summary for the finance dashboard. Loans, repayment schedules and fuel
 * statements come from repositories, while customer net balances and completed reconciliation
 * slips come from the reconciliation service. Loan totals, upcoming and overdue repayments,
 * monthly fuel spend and this month's repayments are computed first. The customer overview is then
 * bucketed by age and the slips are averaged into a closing time. Every date window derives from
 * the single UTC timestamp taken at the start, and both service calls pass the current user's id.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Finance;

/// <summary>
/// Finance dashboard summary API.
/// </summary>
/// <remarks>
/// Provides a cross-module summary for the finance dashboard: loan outstanding,
/// pending repayments, fuel spend, receivable aging, and reconciliation closing time.
/// </remarks>
public partial class FinanceDashboardController : ControllerBase
{
    /// <summary>
    /// Returns the finance dashboard summary.
    /// </summary>
    [HttpGet("summary")]
    [Authorize(Roles = "FinanceDashboard.Summary")]
    public async Task<IActionResult> GetSummaryAsync()
    {
        var now = DateTimeOffset.UtcNow;

        // Active loans are materialized, so the count and both sums below are computed in memory
        // rather than in the database.
        var loans = await _loanRepository.Query()
                                         .Where(x => x.Status == Lada.Framework.Data.Enums.VehicleLoanStatus.Active)
                                         .ToListAsync();

        var activeLoanCount = loans.Count;
        // Outstanding is what is still owed and principal is the original amount; their difference
        // is returned as repaid principal.
        var totalOutstanding = loans.Sum(x => x.CurrentPrincipalBalance);
        var totalPrincipal = loans.Sum(x => x.LoanAmount);

        var next30Days = now.AddDays(30);
        // There is no lower bound on the due date, so pending entries already past due are
        // included alongside those due within 30 days; only the ten earliest are kept.
        var upcomingRepayments = await _scheduleRepository.Query()
            .Where(x => x.Status == Lada.Framework.Data.Enums.LoanPaymentStatus.Pending
                     && x.DueDate <= next30Days)
            .OrderBy(x => x.DueDate)
            .Take(10)
            .Select(x => new
            {
                x.Id,
                x.PeriodNumber,
                x.PrincipalAmount,
                x.InterestAmount,
                x.TotalAmount,
                x.DueDate,
                ContractNumber = x.VehicleLoan.ContractNumber,
                x.VehicleLoan.BankName
            })
            .ToListAsync();

        // Counts every schedule entry marked Overdue across all loans, with no date filter,
        // independent of the upcoming list above.
        var overdueCount = await _scheduleRepository.Query()
            .Where(x => x.Status == Lada.Framework.Data.Enums.LoanPaymentStatus.Overdue)
            .CountAsync();

        // First day of the current UTC month at midnight: if now is the 17th at 09:00 UTC, this is
        // the 1st at 00:00 UTC.
        var thisMonthStart = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero);
        // The nullable cast makes the sum over no rows come back as null, which the coalesce turns
        // into 0.
        var thisMonthFuel = await _fuelStatementRepository.Query()
            .Where(x => x.StatementDate >= thisMonthStart)
            .SumAsync(x => (decimal?)x.TotalCharges) ?? 0;

        // Half-open window from the first of last month up to, but not including, the first of
        // this month.
        var lastMonthStart = thisMonthStart.AddMonths(-1);
        var lastMonthFuel = await _fuelStatementRepository.Query()
            .Where(x => x.StatementDate >= lastMonthStart && x.StatementDate < thisMonthStart)
            .SumAsync(x => (decimal?)x.TotalCharges) ?? 0;

        // Only paid entries whose actual payment date falls on or after the first of this month
        // are summed; there is no upper bound.
        var thisMonthRepayment = await _scheduleRepository.Query()
            .Where(x => x.Status == Lada.Framework.Data.Enums.LoanPaymentStatus.Paid
                     && x.ActualPaidDate.HasValue
                     && x.ActualPaidDate.Value >= thisMonthStart)
            .SumAsync(x => (decimal?)x.ActualPaidAmount) ?? 0;

        var currentUser = Lada.Framework.Infrastructures.Helpers.UserHelper.GetCurrentUser(User);
        // Requests one page of 500 customers with an empty filter, largest estimated net amount
        // first; customers beyond that page do not enter the aging totals.
        var customerOverviewPayload = new SmartTableParam()
        {
            Pagination = new Lada.Framework.DTO.SmartTable.Pagination()
            {
                PageIndex = 1,
                PageSize = 500
            },
            Search = new Lada.Framework.DTO.SmartTable.Search()
            {
                PredicateObject = JObject.FromObject(new
                {
                })
            },
            Sort = new Lada.Framework.DTO.SmartTable.Sort()
            {
                Predicate = nameof(CustomerTransferPaymentSummaryItem.EstimatedNetAmount),
                Reverse = true
            }
        };

        var customerOverview = await _reconciliationService.GetCustomersOverviewAsync(customerOverviewPayload, currentUser.UserId);

        decimal agingTotal = 0;
        decimal agingCurrent = 0;
        decimal aging1To15 = 0;
        decimal aging16To30 = 0;
        decimal aging31To60 = 0;
        decimal agingOver60 = 0;
        var agingCounterpartyCount = 0;

        if (customerOverview?.Items != null)
        {
            foreach (var item in customerOverview.Items)
            {
                // Net amounts are taken by magnitude, so negative balances add to the totals as
                // positive values; customers with a zero net are skipped and not counted.
                var amount = Math.Abs(item.EstimatedNetAmount);
                if (amount == 0m)
                {
                    continue;
                }

                agingTotal += amount;
                agingCounterpartyCount += 1;

                // Bucket bounds are inclusive at the top: 0 or less is current, 15 falls in 1 to
                // 15, 16 in 16 to 30, 60 in 31 to 60 and 61 in over 60.
                var daysFromOldest = item.DaysFromOldest;
                if (daysFromOldest <= 0)
                {
                    agingCurrent += amount;
                }
                else if (daysFromOldest <= 15)
                {
                    aging1To15 += amount;
                }
                else if (daysFromOldest <= 30)
                {
                    aging16To30 += amount;
                }
                else if (daysFromOldest <= 60)
                {
                    aging31To60 += amount;
                }
                else
                {
                    agingOver60 += amount;
                }
            }
        }

        // Three months before now becomes FromDate, and now becomes ToDate, in the slip search
        // below.
        var reconciliationFrom = now.AddMonths(-3);
        // Slips are limited to completed ones within the last three months, again capped at one
        // page of 500, newest completion first.
        var reconciliationPayload = new SmartTableParam()
        {
            Pagination = new Lada.Framework.DTO.SmartTable.Pagination()
            {
                PageIndex = 1,
                PageSize = 500
            },
            Search = new Lada.Framework.DTO.SmartTable.Search()
            {
                PredicateObject = JObject.FromObject(new
                {
                    Status = (int)Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.Completed,
                    FromDate = reconciliationFrom,
                    ToDate = now
                })
            },
            Sort = new Lada.Framework.DTO.SmartTable.Sort()
            {
                Predicate = nameof(CustomerReconciliationSlipItem.CompletedTime),
                Reverse = true
            }
        };

        var reconciliationSlips = await _reconciliationService.GetSlipsAsync(reconciliationPayload, currentUser.UserId);
        var averageClosingDays = 0d;
        var completedSlipCount = 0;
        if (reconciliationSlips?.Items != null && reconciliationSlips.Items.Any())
        {
            // Slips lacking a completion time or a set creation time are dropped, and the returned
            // slip count reflects only the remaining ones.
            var completedSlips = reconciliationSlips.Items.Where(x => x.CompletedTime.HasValue && x.CreatedTime != default).ToList();
            completedSlipCount = completedSlips.Count;
            if (completedSlips.Any())
            {
                // Closing time per slip is completion minus creation in days; slips of 2.0 and 3.5
                // days average 2.75, which rounds to 2.8.
                averageClosingDays = completedSlips.Average(x => (x.CompletedTime!.Value - x.CreatedTime).TotalDays);
                averageClosingDays = Math.Round(averageClosingDays, 1);
            }
        }

        // The share of original principal already repaid: 1,000,000 principal with 750,000
        // outstanding gives 25.0, and zero principal gives 0.
        var outstandingChangePercent = totalPrincipal > 0 ? Math.Round((double)(totalPrincipal - totalOutstanding) / (double)totalPrincipal * 100, 1) : 0;
        // Month-over-month fuel change: 2,000 last month and 2,500 this month gives 25.0, and 0
        // last month gives 0 instead of dividing by zero.
        var fuelChangePercent = lastMonthFuel > 0 ? Math.Round((double)(thisMonthFuel - lastMonthFuel) / (double)lastMonthFuel * 100, 1) : 0;

        // Property names of the anonymous object become the response fields, and month and year
        // come from the same UTC timestamp used for every window.
        return Ok(new
        {
            activeLoanCount,
            totalPrincipal,
            totalOutstanding,
            totalRepaidPrincipal = totalPrincipal - totalOutstanding,
            outstandingChangePercent,
            overdueCount,
            upcomingRepayments,
            thisMonthFuel,
            lastMonthFuel,
            fuelChangePercent,
            thisMonthRepayment,
            receivableTotal = agingTotal,
            receivableCounterpartyCount = agingCounterpartyCount,
            receivableAging = new
            {
                currentAmount = agingCurrent,
                overdue1To15Amount = aging1To15,
                overdue16To30Amount = aging16To30,
                overdue31To60Amount = aging31To60,
                overdueOver60Amount = agingOver60
            },
            averageClosingDays,
            completedSlipCount,
            month = now.Month,
            year = now.Year
        });
    }
}
