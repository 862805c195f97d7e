/*
 * Builds a short-term liability report from three sources: fuel cards carrying a positive debt,
 * unpaid loan installments due within the next 90 days, and customers whose collected COD amounts
 * still exceed their order fees. Each source is queried on its own and reshaped in memory before
 * everything is merged into one result. The grand total adds all fuel card debt, the full 90-day
 * loan amount and the COD net debt. The fuel card and loan lists are returned whole. Only the COD
 * customer list is paged, and its totals and counts are taken over every matching customer, not
 * just the returned page.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        /// <summary>
        /// The two paging parameters affect only the COD customer list; the page number is 1-based.
        /// </summary>
        public async Task<ShortTermLiabilityResult> GetShortTermLiabilityReportAsync(
            int codDebtPage = 1, int codDebtPageSize = 20)
        {
            // Capturing the time once means the 30/60/90-day windows, the due-date filter and
            // DaysUntilDue all measure from the same instant.
            var now = DateTimeOffset.Now;
            var in30Days = now.AddDays(30);
            var in60Days = now.AddDays(60);
            var in90Days = now.AddDays(90);

            // 1. Fuel card debts
            var fuelCardDebts = await _fuelCardRepository.Query()
                .Where(fc => !fc.IsDeleted && fc.CurrentDebt > 0)
                .Select(fc => new FuelCardDebtItem
                {
                    FuelCardId = fc.Id,
                    CardNumber = fc.CardNumber,
                    CardholderName = fc.CardholderName,
                    BankName = fc.BankName,
                    CurrentDebt = fc.CurrentDebt,
                    StatementDay = fc.StatementDay,
                    PaymentGraceDays = fc.PaymentGraceDays,
                    Status = fc.Status.ToString(),
                })
                .ToListAsync();

            // Compute NextPaymentDate: statement day + payment grace days
            foreach (var fc in fuelCardDebts)
            {
                // Cards missing either the statement day or the grace days keep NextPaymentDate
                // unset.
                if (fc.StatementDay.HasValue && fc.PaymentGraceDays.HasValue)
                {
                    // Math.Min clamps the statement day to the month's length, so a statement day
                    // of 31 in a 30-day month becomes day 30.
                    var statementDate = new DateTime(now.Year, now.Month,
                        Math.Min(fc.StatementDay.Value, DateTime.DaysInMonth(now.Year, now.Month)));
                    var nextDue = statementDate.AddDays(fc.PaymentGraceDays.Value);
                    // Example: today is the 20th, statement day 5 and grace 10 give the 15th,
                    // which has passed, so the 5th of next month plus 10 days gives the 15th of
                    // next month. The date is rolled forward at most one month.
                    if (nextDue < now.LocalDateTime)
                    {
                        // If already passed this month, compute for next month
                        var nextMonth = now.LocalDateTime.AddMonths(1);
                        statementDate = new DateTime(nextMonth.Year, nextMonth.Month,
                            Math.Min(fc.StatementDay.Value, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month)));
                        nextDue = statementDate.AddDays(fc.PaymentGraceDays.Value);
                    }
                    // The due date is tagged with a fixed +7 hour offset, whatever the server's
                    // own time zone is.
                    fc.NextPaymentDate = new DateTimeOffset(nextDue, TimeSpan.FromHours(7)); // Vietnam timezone
                }
            }

            var fuelCardsTotal = fuelCardDebts.Sum(fc => fc.CurrentDebt);

            // 2. Loan repayment schedules — upcoming within 90 days
            var upcomingPayments = await _loanRepaymentRepository.Query()
                .Where(l => !l.IsDeleted
                    && l.DueDate <= in90Days
                    && l.DueDate >= now
                    && l.Status != LoanPaymentStatus.Paid
                    && l.Status != LoanPaymentStatus.Late)
                .OrderBy(l => l.DueDate)
                .Select(l => new LoanPaymentDueItem
                {
                    LoanId = l.VehicleLoanId,
                    ScheduleId = l.Id,
                    InstallmentNumber = l.PeriodNumber,
                    DueDate = l.DueDate,
                    PrincipalAmount = l.PrincipalAmount,
                    InterestAmount = l.InterestAmount,
                    TotalAmount = l.PrincipalAmount + l.InterestAmount,
                    Status = l.Status.ToString()
                })
                .ToListAsync();

            // Resolve loan names from VehicleLoan
            var loanIds = upcomingPayments.Select(p => p.LoanId).Distinct().ToList();
            // When no installments fall in the window, the loan lookup is skipped.
            if (loanIds.Any())
            {
                var loans = await _vehicleLoanRepository.Query()
                    .Where(vl => loanIds.Contains(vl.Id))
                    .Select(vl => new
                    {
                        vl.Id,
                        vl.ContractNumber,
                        vl.BankName
                    })
                    .ToListAsync();

                // Keying by loan Id lets each installment find its contract number and bank
                // without another query.
                var loanDict = loans.ToDictionary(l => l.Id);
                foreach (var p in upcomingPayments)
                {
                    // An installment whose loan is not found keeps LoanName and BankName unset but
                    // still gets DaysUntilDue.
                    if (loanDict.TryGetValue(p.LoanId, out var loan))
                    {
                        p.LoanName = loan.ContractNumber;
                        p.BankName = loan.BankName;
                    }
                    // The cast truncates toward zero, so a payment due in 2.9 days shows 2.
                    p.DaysUntilDue = (int)(p.DueDate - now).TotalDays;
                }
            }

            // The buckets add up: the 60-day sum includes the 30-day payments. The 90-day sum
            // takes every payment because the query already limited the list to 90 days. Example:
            // payments of 100 due in 10 days and 200 due in 45 days give 100, 300 and 300.
            var loanDueIn30 = upcomingPayments.Where(p => p.DueDate <= in30Days).Sum(p => p.TotalAmount);
            var loanDueIn60 = upcomingPayments.Where(p => p.DueDate <= in60Days).Sum(p => p.TotalAmount);
            var loanDueIn90 = upcomingPayments.Sum(p => p.TotalAmount);

            // 3. COD debt — orders whose collected amount is not yet settled
            // Paginated detail + aggregated totals over the entire set
            var codDebtQuery = _orderRepository.Query()
                .Where(o => !o.IsDeleted
                    && o.OrderFin != null
                    && o.OrderFin.CollectAmount > 0
                    && (o.OrderFin.CodStage >= OrderFinEnum.OrderCodStage.NotCollectedYet
                        && o.OrderFin.CodStage < OrderFinEnum.OrderCodStage.ACCOUNTANT))
                .GroupBy(o => new { o.CustomerId, CustomerName = o.Customer.FullName })
                .Select(g => new CodDebtByCustomerItem
                {
                    CustomerId = g.Key.CustomerId,
                    CustomerName = g.Key.CustomerName,
                    OrderCount = g.Count(),
                    TotalCollectAmount = g.Sum(o => o.OrderFin.CollectAmount),
                    TotalFeeAmount = g.Sum(o => o.OrderFin.Fee + o.OrderFin.PickupSubFee + o.OrderFin.DeliverySubFee + o.OrderFin.CodFee + o.OrderFin.InsuranceFee + o.OrderFin.ReturnFee - o.OrderFin.Discount),
                    NetDebt = g.Sum(o => o.OrderFin.CollectAmount) - g.Sum(o => o.OrderFin.Fee + o.OrderFin.PickupSubFee + o.OrderFin.DeliverySubFee + o.OrderFin.CodFee + o.OrderFin.InsuranceFee + o.OrderFin.ReturnFee - o.OrderFin.Discount),
                })
                .Where(x => x.NetDebt > 0)
                .OrderByDescending(x => x.NetDebt);

            // All grouped customers are loaded so the totals below cover the whole set. The query
            // keeps orders whose COD stage is at or after NotCollectedYet and before ACCOUNTANT in
            // enum order. It drops groups whose net debt is not positive and sorts by net debt,
            // largest first, so every page keeps that order.
            var codDebtByCustomer = await codDebtQuery.ToListAsync();
            var codTotalCollected = codDebtByCustomer.Sum(c => c.TotalCollectAmount);
            var codTotalFee = codDebtByCustomer.Sum(c => c.TotalFeeAmount);
            var codTotalNetDebt = codDebtByCustomer.Sum(c => c.NetDebt);
            var codDebtTotal = codDebtByCustomer.Count;
            // Example: 45 customers with a page size of 20 give 3 pages, and page 3 skips 40 and
            // takes the last 5.
            var codDebtTotalPages = (int)Math.Ceiling(codDebtTotal / (double)codDebtPageSize);
            // Paging runs in memory over the list that is already loaded, so a page past the end
            // returns an empty list.
            var codDebtPagedItems = codDebtByCustomer
                .Skip((codDebtPage - 1) * codDebtPageSize)
                .Take(codDebtPageSize)
                .ToList();

            // 4. Combine everything into the result
            return new ShortTermLiabilityResult
            {
                // Summary totals
                TotalFuelCardDebt = fuelCardsTotal,
                TotalLoanDue30Days = loanDueIn30,
                TotalLoanDue60Days = loanDueIn60,
                TotalLoanDue90Days = loanDueIn90,
                TotalCodDebt = codTotalNetDebt,
                TotalCodCollected = codTotalCollected,
                TotalCodFeeDeducted = codTotalFee,
                GrandTotalLiability = fuelCardsTotal + loanDueIn90 + codTotalNetDebt,
                // Detail lists
                FuelCardDebts = fuelCardDebts,
                UpcomingLoanPayments = upcomingPayments,
                CodDebtByCustomer = codDebtPagedItems,
                // Pagination metadata
                CodDebtPage = codDebtPage,
                CodDebtPageSize = codDebtPageSize,
                CodDebtTotalPages = codDebtTotalPages,
                CodDebtTotalCount = codDebtTotal,
            };
        }
    }
}
