/*
 * Builds a cash flow report for a date range, grouping money in and out by local day or, when
 * asked, by week key. Five repository queries and two stored procedure calls load the raw rows,
 * and each source becomes one CashFlowLineItem with an amount per period key and a total. Lines
 * with a positive total go into the inflow or outflow list. Each line then gets its share of its
 * list's grand total, and per-period inflow, outflow and net sums are taken over the period
 * columns. The local BuildLineItem function reads the isWeekly flag of the enclosing method.
 */
using AutoMapper;
using Dapper;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Hangfire.Logging;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.Report.Finances;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        /// <summary>
        /// Returns the report for the inclusive range from startDate to endDate. Expenses paid by
        /// Loan or FuelCard count by CreatedTime while Pending or Paid, and other expenses count
        /// only when Paid, by PaymentsDate. Loan repayments count when Paid or Late, by
        /// ActualPaidDate, and fuel card rows count only with a positive Amount.
        /// </summary>
        public async Task<CashFlowReportResult> GetCashFlowReportAsync(
            DateTimeOffset startDate,
            DateTimeOffset endDate,
            string? viewMode)
        {
            // Both bounds are converted to local time first, and every query below compares with
            // >= and <=, so both ends of the range are included.
            var startOfDay = startDate.ToLocalTime().StartOfDay();
            var endOfDay = endDate.ToLocalTime().EndOfDay();
            // A null viewMode, or any value other than "weekly" in any letter case, selects daily
            // columns.
            var isWeekly = viewMode?.Equals("weekly", StringComparison.OrdinalIgnoreCase) == true;

            // ── Dòng 3: Thu từ nạp tiền vào ví tài xế ────────────────────
            var walletLoadTxs = await _transactionRepository.Query()
                .Where(t => !t.IsDeleted
                    && t.TransactionDirection == TransactionDirection.Credit
                    && t.TransactionType == TransactionType.WalletLoad
                    && t.TransactionDate >= startOfDay
                    && t.TransactionDate <= endOfDay)
                .Select(t => new { t.Amount, t.TransactionDate })
                .ToListAsync();

            // Dòng 4: Phí đẩy COD cho Shop (Đối soát trả shop)
            var codSettlements = await _transactionRepository.Query()
                .Where(t => !t.IsDeleted
                    && t.TransactionDirection == TransactionDirection.Debit
                    && t.TransactionType == TransactionType.CodSettlement
                    && t.TransactionDate >= startOfDay
                    && t.TransactionDate <= endOfDay)
                .Select(t => new { t.Amount, t.TransactionDate })
                .ToListAsync();

            // Dòng 5: Chi phí hoạt động (OPEX)
            var opexTxs = await _expenseRepository.Query()
                .Where(e => !e.IsDeleted &&
                           ((e.PaymentMethod != ExpensePaymentMethod.Loan &&
                             e.PaymentMethod != ExpensePaymentMethod.FuelCard &&
                             e.Status == ExpenseStatus.Paid && e.PaymentsDate.HasValue &&
                             e.PaymentsDate.Value >= startOfDay && e.PaymentsDate.Value <= endOfDay)
                           // Or Loan/FuelCard with CreatedTime in range
                           || ((e.PaymentMethod == ExpensePaymentMethod.Loan ||
                                e.PaymentMethod == ExpensePaymentMethod.FuelCard) &&
                               (e.Status == ExpenseStatus.Pending || e.Status == ExpenseStatus.Paid) &&
                               e.CreatedTime >= startOfDay && e.CreatedTime <= endOfDay)))
                .Select(e => new
                {
                    e.Amount,
                    EffectiveDate = e.PaymentMethod == ExpensePaymentMethod.Loan ||
                                    e.PaymentMethod == ExpensePaymentMethod.FuelCard
                        ? e.CreatedTime
                        : e.PaymentsDate.Value
                })
                .ToListAsync();

            // Dòng 6: Trả gốc + lãi vay xe
            var loanTxs = await _loanRepaymentRepository.Query()
                .Where(l => !l.IsDeleted && l.ActualPaidDate.HasValue &&
                            l.ActualPaidDate.Value >= startOfDay &&
                            l.ActualPaidDate.Value <= endOfDay &&
                            (l.Status == LoanPaymentStatus.Paid || l.Status == LoanPaymentStatus.Late))
                .Select(l => new
                {
                    l.ActualPaidAmount,
                    l.ActualPaidDate
                })
                .ToListAsync();

            // Dòng 7: Thanh toán thẻ xăng NH
            var fuelCardTxs = await _fuelCardTransactionRepository.Query()
                .Where(f => !f.IsDeleted && f.Amount > 0 &&
                            f.TransactionDate >= startOfDay &&
                            f.TransactionDate <= endOfDay)
                .Select(f => new { f.Amount, f.TransactionDate })
                .ToListAsync();

            // ── 1. Build period columns ───────────────────────────────
            var periodColumns = new List<string>();
            // Weekly columns come from walking every local day in the range and keeping each week
            // key the first time it appears, so columns stay in date order without duplicates. For
            // example, ten days that GetWeekKey maps to two keys yield two columns.
            if (isWeekly)
            {
                var cur = startOfDay.ToLocalTime().Date;
                var end = endOfDay.ToLocalTime().Date;
                var seen = new HashSet<string>();
                while (cur <= end)
                {
                    // The local date is wrapped at a fixed +07:00 offset before keying, the same
                    // way BuildLineItem keys its rows, so line keys and column keys are built
                    // alike.
                    var key = GetWeekKey(new DateTimeOffset(cur, TimeSpan.FromHours(7)));
                    if (seen.Add(key)) periodColumns.Add(key);
                    cur = cur.AddDays(1);
                }
            }
            else
            {
                // Daily mode adds one column per local date, counting both ends. A range inside
                // one day yields one column, and an end before the start yields none.
                var cur = startOfDay.ToLocalTime().Date;
                var end = endOfDay.ToLocalTime().Date;
                while (cur <= end)
                {
                    // This yyyy-MM-dd format has to match the keys made in BuildLineItem and the
                    // PeriodKey values from the stored procedures, or amounts will not land in
                    // their columns.
                    periodColumns.Add(cur.ToString("yyyy-MM-dd"));
                    cur = cur.AddDays(1);
                }
            }

            var inflows = new List<CashFlowLineItem>();

            // ── Dòng 1: Thu cước vận chuyển phí (qua SP) ─────────────────
            var feeParams = new DynamicParameters();
            feeParams.Add("StartDate", startOfDay);
            feeParams.Add("EndDate", endOfDay);
            // The procedure gets the same range bounds and a 1 or 0 flag in place of the bool, and
            // returns rows that carry their own PeriodKey.
            feeParams.Add("IsWeekly", isWeekly ? 1 : 0);
            var feeRows = (await _dbConnection.QueryAsync<FeeInflowSpRow>(
                "sp_GetCashFlowFeeInflow", feeParams,
                commandType: CommandType.StoredProcedure)).ToList();

            var feeInflow = new CashFlowLineItem { Label = "Thu cước vận chuyển", Category = "Fee" };
            // Every column is seeded with zero first, so this line has an entry for each period
            // even when the procedure returns no row for it.
            foreach (var col in periodColumns) feeInflow.AmountByPeriod[col] = 0m;
            // Rows whose PeriodKey is not one of the columns are skipped, so they change neither
            // the period amounts nor the total.
            foreach (var row in feeRows)
                if (feeInflow.AmountByPeriod.ContainsKey(row.PeriodKey))
                    feeInflow.AmountByPeriod[row.PeriodKey] += row.TotalFee;
            feeInflow.TotalAmount = feeInflow.AmountByPeriod.Values.Sum();
            // A line is listed only when its total is above zero. Empty or net-negative lines are
            // left out of the report and out of the grand totals.
            if (feeInflow.TotalAmount > 0) inflows.Add(feeInflow);

            // ── Dòng 2: Thu hộ tiền shipper (COD) — SP thuần ─────────────
            var codParams = new DynamicParameters();
            codParams.Add("StartDate", startOfDay);
            codParams.Add("EndDate", endOfDay);
            codParams.Add("IsWeekly", isWeekly ? 1 : 0);
            var codRows = (await _dbConnection.QueryAsync<CodInflowSpRow>(
                "sp_GetCashFlowCodInflow", codParams,
                commandType: CommandType.StoredProcedure)).ToList();

            var codInflow = new CashFlowLineItem { Label = "Thu COD từ Shipper", Category = "COD" };
            // Same seeding and column matching as the fee line, summing TotalAmount from the COD
            // procedure rows.
            foreach (var col in periodColumns) codInflow.AmountByPeriod[col] = 0m;
            foreach (var row in codRows)
                if (codInflow.AmountByPeriod.ContainsKey(row.PeriodKey))
                    codInflow.AmountByPeriod[row.PeriodKey] += row.TotalAmount;
            codInflow.TotalAmount = codInflow.AmountByPeriod.Values.Sum();
            if (codInflow.TotalAmount > 0) inflows.Add(codInflow);

            // Lines from BuildLineItem are not seeded with zeros and keep any key their rows
            // produce, so they may have no entry for some columns.
            var walletLoadInflow = BuildLineItem("Thu khác (nạp tiền)", "Other", walletLoadTxs,
                t => t.Amount, t => t.TransactionDate);
            if (walletLoadInflow.TotalAmount > 0) inflows.Add(walletLoadInflow);

            // ── 3. OUTFLOWS ──────────────────────────────────────────
            var outflows = new List<CashFlowLineItem>();

            // COD settlements are read as debit transactions but summed as positive amounts,
            // because outflows are subtracted only when the net is taken.
            var codOutflow = BuildLineItem("Đối soát COD trả Shop", "COD",
                codSettlements,
                t => t.Amount,
                t => t.TransactionDate);
            if (codOutflow.TotalAmount > 0) outflows.Add(codOutflow);

            // Loan and FuelCard expenses take CreatedTime as their date. If the selected date is
            // null, the row is keyed by the current moment instead.
            var opexOutflow = BuildLineItem("Chi phí hoạt động (OPEX)", "OPEX",
                opexTxs,
                e => e.Amount,
                e => e.EffectiveDate ?? DateTimeOffset.UtcNow);
            if (opexOutflow.TotalAmount > 0) outflows.Add(opexOutflow);

            // A repayment with no ActualPaidAmount adds zero, and a missing paid date falls back
            // to the current moment as on the OPEX line.
            var loanOutflow = BuildLineItem("Trả gốc + lãi vay xe", "Loan",
                loanTxs,
                l => l.ActualPaidAmount ?? 0m,
                l => l.ActualPaidDate ?? DateTimeOffset.UtcNow);
            if (loanOutflow.TotalAmount > 0) outflows.Add(loanOutflow);

            var fuelCardOutflow = BuildLineItem("Thanh toán thẻ xăng NH", "FuelCard",
                fuelCardTxs,
                f => f.Amount,
                f => f.TransactionDate);
            if (fuelCardOutflow.TotalAmount > 0) outflows.Add(fuelCardOutflow);

            // ── 4. Tính % và NetCashFlow ──────────────────────────────
            var grandTotalInflow = inflows.Sum(i => i.TotalAmount);
            // Grand totals add up line totals, so they include any amount held under a key that is
            // not a column, unlike the per-period sums below.
            var grandTotalOutflow = outflows.Sum(o => o.TotalAmount);

            // Each share is rounded to two places on its own, so shares need not add to exactly
            // 100. Three inflows of 100 each get 33.33, which sums to 99.99.
            foreach (var i in inflows)
                i.Percentage = grandTotalInflow > 0
                    ? Math.Round(i.TotalAmount / grandTotalInflow * 100m, 2) : 0m;

            foreach (var o in outflows)
                o.Percentage = grandTotalOutflow > 0
                    ? Math.Round(o.TotalAmount / grandTotalOutflow * 100m, 2) : 0m;

            var totalInflowByPeriod = new Dictionary<string, decimal>();
            var totalOutflowByPeriod = new Dictionary<string, decimal>();
            var netCashFlowByPeriod = new Dictionary<string, decimal>();

            foreach (var period in periodColumns)
            {
                // TryGetValue covers BuildLineItem lines that have no entry for this period, which
                // count as zero.
                var inPeriod = inflows.Sum(i => i.AmountByPeriod.TryGetValue(period, out var v) ? v : 0m);
                var outPeriod = outflows.Sum(o => o.AmountByPeriod.TryGetValue(period, out var v) ? v : 0m);
                totalInflowByPeriod[period] = inPeriod;
                totalOutflowByPeriod[period] = outPeriod;
                // The net is inflow minus outflow for the period and may be negative. For example,
                // 500 in and 800 out gives -300.
                netCashFlowByPeriod[period] = inPeriod - outPeriod;
            }

            // GrandNetCashFlow comes from the grand totals, so it equals the sum of the per-period
            // nets only when every line amount sits under a column key.
            return new CashFlowReportResult
            {
                PeriodColumns = periodColumns,
                Inflows = inflows,
                Outflows = outflows,
                TotalInflowByPeriod = totalInflowByPeriod,
                TotalOutflowByPeriod = totalOutflowByPeriod,
                NetCashFlowByPeriod = netCashFlowByPeriod,
                GrandTotalInflow = grandTotalInflow,
                GrandTotalOutflow = grandTotalOutflow,
                GrandNetCashFlow = grandTotalInflow - grandTotalOutflow
            };

            // Keys each row by the same local day or week key as the columns; a line holds only
            // the periods that have rows.
            CashFlowLineItem BuildLineItem<T>(string label, string category, IEnumerable<T> rows,
                Func<T, decimal> amountOf, Func<T, DateTimeOffset> dateOf)
            {
                // Unlike the procedure lines, this dictionary starts empty and gains a key only
                // when some row falls in that period.
                var line = new CashFlowLineItem { Label = label, Category = category };
                foreach (var row in rows)
                {
                    // Each row date is converted to local time and cut to its date before keying,
                    // the same way the columns were built.
                    var day = dateOf(row).ToLocalTime().Date;
                    var key = isWeekly
                        ? GetWeekKey(new DateTimeOffset(day, TimeSpan.FromHours(7)))
                        : day.ToString("yyyy-MM-dd");
                    // GetValueOrDefault gives zero for a new key, so rows on the same date add up.
                    // Two rows of 40 and 60 on one day give 100 under that day's key.
                    line.AmountByPeriod[key] = line.AmountByPeriod.GetValueOrDefault(key) + amountOf(row);
                }
                // The total is taken after all rows are added. An empty row set gives zero, so the
                // caller leaves the line out.
                line.TotalAmount = line.AmountByPeriod.Values.Sum();
                return line;
            }
        }
    }
}
