/*
 * Builds finance report figures from repository queries: a headline cash summary, a cost tree by
 * expense category and day, a cash-flow table by day or ISO week, a merged list of cashier and COD
 * receipts, and a routine that fills in missing payment dates on paid expenses. Each public method
 * runs its own queries, pulls rows into memory and aggregates them there with LINQ, so the methods
 * can be called in any order. The only things they share are the injected repositories and the
 * AppCommonStatics singleton, which supplies holiday dates and member names.
 */
using System.Globalization;
using System.Text.Json;
using Dapper;
using Lada.Framework.Data.AppStatics;
using Lada.Framework.Data.Databases;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Management;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Domains.Vendor;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

/// <summary>
/// 財務報表服務實作。
/// </summary>
public partial class FinanceReportService : IFinanceReportService
{
    #region 執行長綜合質詢（CEO Query）

    /// <summary>
    /// ⑥ 首頁總覽彙總指標
    ///   銀行存款（管理費專戶）、本月已付款總計、本月收貨款總計、未來 30 天到期借款總額
    ///   期間（DateRange）採除首頁以外的預設 30 天
    /// </summary>
    public async Task<FinancialCeoMetricsResult?> GetCeoMetricsAsync(
        DateTimeOffset startDate, DateTimeOffset endDate)
    {
        #region step1:本月已付款（COD 貨到付款已代收）
        // The bounds here are the raw arguments and both ends are inclusive. The other reports in
        // this class use a day-aligned range whose end is exclusive.
        var cashierRows = await _orderCashierRepository.Query()
            .Where(c => !c.IsDeleted
                     && c.PayFeeType > OrderFinEnum.PayFeeType.ArOrderFee
                     && c.HeadTime >= startDate && c.HeadTime <= endDate)
            .Select(c => new { c.Price, c.ShopReConciliationId })
            .ToListAsync();
        decimal totalPaid = cashierRows.Sum(c => c.Price);

        // Collected COD orders (CodPayState true) add their CodFee to the same total, so totalPaid
        // mixes cashier Price and COD fees.
        var codRows = await _orderRepository.Query()
            .Where(o => o.IsCod && o.CodPayState
                     && o.CodDate != null
                     && o.CodDate >= startDate && o.CodDate <= endDate)
            .Select(o => new { o.CodFee })
            .ToListAsync();
        totalPaid += codRows.Sum(o => o.CodFee);
        #endregion

        #region step2:本月收貨款（COD日 CodState = OrderComplete 1116）
        // The sum runs in the database. The cast to decimal? makes an empty set return null, which
        // becomes 0 rather than throwing. The filter is CodState, not CodPayState as in step 1, so
        // the two totals can count different orders.
        var totalCollected = await _orderRepository.Query()
            .Where(o => o.IsCod
                     && o.CodState == OrderEnum.CodState.OrderComplete
                     && o.CodDate != null
                     && o.CodDate >= startDate && o.CodDate <= endDate)
            .SumAsync(o => (decimal?)o.CodFee) ?? 0m;
        #endregion

        #region step3:銀行存款（管理費專戶）= 期末有效營運銀行帳戶餘額合計
        //   注意：取 LatestBalance（最近一次交易餘額），而非 BeginBalance + IncomeAmount - ExpendAmount
        //   理由：自動化匯入系統可能雙向同步，導致 Begin/Income/Expend 累加重複計算
        //   LatestBalance 由銀行系統給出，最可靠
        var bankBalance = await _bankRepository.Query()
            .Where(b => !b.IsDeleted && !b.IsLocked
                     && b.BankCategoryId == 5) // 僅查詢營運金帳戶 (BankCategoryId=5)
            .SumAsync(b => (decimal?)b.LatestBalance) ?? 0m;
        #endregion

        #region step4:未來 30 天到期借款總額（從基準日起，包含逾期未繳的）
        // The window is measured from the current clock, not from startDate or endDate, so the
        // same request gives different totals on different days.
        var in30Days = DateTimeOffset.Now.AddDays(30);
        // Only live loans with OriginalDays above zero qualify. Their ids feed a Contains filter,
        // which the query provider turns into a list match.
        var loanIds = await _loanRepository.Query()
            .Where(l => !l.IsDeleted && l.OriginalDays > 0)
            .Select(l => l.Id)
            .ToListAsync();

        decimal totalDue30d = 0;
        // With no qualifying loans the schedule query is skipped and totalDue30d stays 0.
        if (loanIds.Any())
        {
            // Unpaid schedules are those with IsNowPaid null. They are projected into
            // LoanPaymentDueItem, and the due-date filter runs afterwards in memory.
            var schedules = await _repaymentRepository.Query()
                .Where(r => !r.IsDeleted && r.IsNowPaid == null && loanIds.Contains(r.LoanId))
                .Select(r => new LoanPaymentDueItem
                {
                    LoanId = r.LoanId,
                    RepaymentLoanNumber = r.RepaymentLoanNumber,
                    Amount = r.Amount,
                    ScheduleDate = r.ScheduleDate
                })
                .ToListAsync();
            // There is only an upper bound, so overdue unpaid instalments are included. An item
            // with DueDate 10 days ago and one with DueDate in 20 days both count; one in 40 days
            // does not.
            totalDue30d = schedules.Where(p => p.DueDate <= in30Days).Sum(p => p.Amount);
        }
        #endregion

        #region step5:本期相關系統支出待付款總額（本期期間 + 節日，節日時再加上超出本期的 +60）
        // The local date of startDate and the day after it are checked against HolidayDates.
        // Either match switches on the extra look-ahead below.
        bool isHoliday = AppCommonStatics.Instance.HolidayDates.Contains(
                             DateOnly.FromDateTime(startDate.LocalDateTime)) ||
                         AppCommonStatics.Instance.HolidayDates.Contains(
                             DateOnly.FromDateTime(startDate.LocalDateTime.AddDays(1)));

        // Waiting or Review system expenses count when their PaymentsDate is null, on or before
        // startDate (overdue), or inside the period. Rows dated after endDate are left to the
        // holiday branch.
        var relatedExpenses = await _expenseRepository.Query()
            .Where(e => !e.IsDeleted
                     && (e.Status == ExpenseEnum.ExpenseState.Waiting ||
                         e.Status == ExpenseEnum.ExpenseState.Review)
                     && e.IsSystem
                     && e.System != null && relatedSystems.Contains(e.System)
                     && (e.PaymentsDate == null || e.PaymentsDate <= startDate ||   // 逾期
                         (e.PaymentsDate >= startDate && e.PaymentsDate <= endDate)))
            .Select(e => new { e.Price, PaymentsDate = (DateTimeOffset?)e.PaymentsDate })
            .ToListAsync();

        decimal totalExpense30d = relatedExpenses.Sum(e => e.Price);

        if (isHoliday)
        {
            // The extra query takes PaymentsDate after endDate up to 60 days from now. That range
            // is disjoint from the first query's, so no expense is added twice. If endDate is
            // already past that point, nothing is added.
            var in60Days = DateTimeOffset.Now.AddDays(60);
            var extraExpenses = await _expenseRepository.Query()
                .Where(e => !e.IsDeleted
                         && (e.Status == ExpenseEnum.ExpenseState.Waiting ||
                             e.Status == ExpenseEnum.ExpenseState.Review)
                         && e.IsSystem
                         && e.System != null && relatedSystems.Contains(e.System)
                         && e.PaymentsDate != null
                         && e.PaymentsDate > endDate && e.PaymentsDate <= in60Days)
                .Select(e => new { e.Price, PaymentsDate = (DateTimeOffset?)e.PaymentsDate })
                .ToListAsync();
            totalExpense30d += extraExpenses.Sum(e => e.Price);
        }
        #endregion

        #region step6:組裝結果
        // The estimate can go negative. For example, a balance of 1,000,000 minus loans due of
        // 300,000 minus expenses due of 200,000 leaves 500,000. The paid and collected totals do
        // not enter it.
        decimal estimatedRemaining = bankBalance - totalDue30d - totalExpense30d;
        // The fields suffixed 5d carry totals for whatever range the caller passed.
        return new FinancialCeoMetricsResult
        {
            BankBalanceTotal = bankBalance,
            TotalPaidAmount5d = totalPaid,
            TotalCollectedAmount5d = totalCollected,
            TotalLoanDue30d = totalDue30d,
            TotalExpenseDue30d = totalExpense30d,
            EstimatedRemainingAmount = estimatedRemaining
        };
        #endregion
    }

    #endregion

    #region 成本控管明細表（GetCostControlAsync）

    // ═══════════════════════════════════════════════
    // 公開方法：取得成本控管明細
    // 以費用分類為表列,日期為表欄,支出金額為值
    // ═══════════════════════════════════════════════
    public async Task<FinancialCostControlResult?> GetCostControlAsync(
        DateTimeOffset startDate, DateTimeOffset endDate)
    {
        // The range is aligned to whole days in the argument's own offset. It runs from midnight
        // of startDate up to, but not including, midnight after endDate, so a range ending at any
        // hour of a day covers all of that day.
        var startOfDay = new DateTimeOffset(startDate.Date, startDate.Offset);
        var endOfDay = new DateTimeOffset(endDate.Date, endDate.Offset).AddDays(1);

        //  ① 查詢出，所有啟用中的費用分類.Status==1.
        var allCategories = await _classRepository.Query()
            .Where(c => !c.IsDeleted && c.Status == 1)
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Name)
            .Select(c => new
            {
                c.Id,
                c.Name,
                c.ParentId,
                c.DisplayOrder
            })
            .ToListAsync();

        // Without active categories no tree can be built, so the method returns null before any
        // expense query.
        if (!allCategories.Any()) return null;

        //   1. 取出有效支出並批次查詢歷史記錄（避免 N+1 查詢）
        //      - 排除已作廢 (IsDeleted) 及 作廢狀態 (Status == ExpenseState.Invalid)
        //      - 日期範圍：立帳日 CreatedTime ≥ startOfDay 且 < endOfDay
        var validExpenses = await _expenseRepository.Query()
            .Where(e => !e.IsDeleted
                    && e.Status != ExpenseEnum.ExpenseState.Invalid
                    && e.CreatedTime >= startOfDay
                    && e.CreatedTime < endOfDay
                    && e.PaymentsDate != null)
            .Select(e => new
            {
                e.Id,
                e.Price,
                e.FinPayClass,
                e.PaymentsDate,
                e.UpdatedTime    // 無付款歷程時，以異動時間作為替代
            })
            .ToListAsync();

        //   2. 批次查詢这些支出项目的付款狀態異動時間（避免 N+1 查詢）
        //      目的：以「確認付款時間」作為 PaymentsDate 的替代值（相較 UpdatedTime 語意更精確）
        List<ExpenseHistory> histories = new List<ExpenseHistory>();
        // History is fetched only when there are expenses, because an empty id list would make the
        // query pointless.
        if (validExpenses.Any())
        {
            System.Collections.Generic.List<Guid> expenseIds = validExpenses.Select(e => e.Id).ToList();
            // Only Pay transitions are kept, sorted by ascending CreatedTime. The per-expense
            // FirstOrDefault below therefore picks the earliest payment transition.
            histories = expenseIds.Any()
                ? await _expenseHistoryRepository.Query()
                    .Where(h => !h.IsDeleted && expenseIds.Contains(h.ExpenseId) && h.NewStatus == ExpenseEnum.ExpenseState.Pay)
                    .OrderBy(h => h.CreatedTime)
                    .ToListAsync()
                : new List<ExpenseHistory>();
        }

        //   3. 重新投影支出資料，將 PaymentsDate 替代規則落地為實際值
        //      規則：優先取「第一次 NewStatus == ExpenseState.Pay 的時間 CreatedTime」
        //      若無該筆歷史時間資料，最後才回退至 UpdatedTime
        var resolvedExpenses = validExpenses.Select(e =>
        {
            // This is a linear scan of the already-sorted histories for each expense, done in
            // memory.
            var firstPaidHistory = histories
                .FirstOrDefault(h => h.ExpenseId == e.Id);

            // The stored PaymentsDate only acts as a filter above. The day column each expense
            // lands in comes from this resolved value.
            DateTimeOffset? resolvedDate = firstPaidHistory?.CreatedTime ?? e.UpdatedTime;

            return new
            {
                e.Id,
                e.Price,
                e.FinPayClass,
                PaymentsDate = resolvedDate
            };
        }).ToList();

        //   4. 在 C# 記憶體中進行時區轉換與日期分組
        //      分組鍵：(費用科目, 當地日期)
        //      確保跨午夜的支出不會歸錯天
        var expenseGrouped = resolvedExpenses
            .GroupBy(e => (
                Category: e.FinPayClass,
                Date: e.PaymentsDate.Value.ToLocalTime().ToString("yyyy-MM-dd")
            ))
            .ToDictionary(g => (g.Key.Category, g.Key.Date), g => g.Sum(e => e.Price));

        if (!expenseGrouped.Any() && !allCategories.Any()) return null;

        //    4. 產生日期欄位表頭（依當地日期由小到大排列）
        //      每個日期欄位的金額彙總為 DailyTotals[Date]
        var dateColumns = expenseGrouped.Keys.Select(k => k.Date).Distinct().OrderBy(d => d).ToList();

        // This is the whole-day span of the raw arguments, truncated. Midnight to midnight seven
        // days later gives 7; a start and end on the same day gives 0, which makes AveragePerDay
        // 0. Date columns exist only for days with spending, so quiet days get no column.
        int totalDays = (int)(endDate - startDate).TotalDays;

        //    5.遞迴建構樹狀結構
        List<CostControlRowItem> BuildTree(int? parentId, string parentRowNumber)
        {
            // A null parentId selects the root categories. LINQ's OrderBy is stable, so ties on
            // DisplayOrder keep the Name order from the query.
            var children = allCategories
                .Where(c => c.ParentId == parentId)
                .OrderBy(c => c.DisplayOrder)
                .ToList();

            // 最後轉換為回傳項目列表並計算合計:
            var items = new List<CostControlRowItem>();
            // index advances for every child, including ones dropped later, so row numbers can
            // skip. For example, rows 1 and 3 appear when the second sibling has no spending.
            int index = 1;
            foreach (var cat in children)
            {
                // Row numbers form dotted paths: a root is "2", its child "2.1", and a grandchild
                // "2.1.3".
                string currentRowNumber = string.IsNullOrEmpty(parentRowNumber)
                    ? index.ToString()
                    : $"{parentRowNumber}.{index}";

                var item = new CostControlRowItem
                {
                    CategoryId = cat.Id,
                    CategoryName = cat.Name,
                    ParentId = cat.ParentId,
                    RowNumber = currentRowNumber,
                    DailyTotals = new Dictionary<string, decimal>()
                };

                // Children are built first, post-order, so their DailyTotals exist before the
                // parent adds them in.
                item.Children = BuildTree(cat.Id, currentRowNumber);

                // 計算每日合計（自身歸屬 + 子分類歸屬）
                foreach (var date in dateColumns)
                {
                    decimal ownAmount = 0;
                    // The group key's category is FinPayClass, matched here against the category
                    // Id.
                    if (expenseGrouped.TryGetValue((cat.Id, date), out var amt))
                    {
                        ownAmount = amt;
                    }

                    decimal childrenAmount = item.Children.Sum(c =>
                        c.DailyTotals.TryGetValue(date, out var d) ? d : 0);

                    // For example, 100 spent directly on a category that day, plus children
                    // showing 250 and 50, gives 400 for that date.
                    item.DailyTotals[date] = ownAmount + childrenAmount;
                }

                item.TotalSum = item.DailyTotals.Values.Sum();
                // Decimal Math.Round defaults to rounding half to even. A TotalSum of 1000 over 7
                // days is 142.857, which becomes 143; 142.5 would become 142.
                item.AveragePerDay = totalDays > 0 ? Math.Round(item.TotalSum / totalDays, 0) : 0;
                index++;
                // A row is dropped when its total is not positive and none of its kept children
                // has a positive total. A parent whose negative own amounts cancel a positive
                // child is still kept.
                if (item.TotalSum <= 0 && !item.Children.Any(c => c.TotalSum > 0)) continue;
                items.Add(item);
            }
            return items;
        }

        //    6.遞迴計算每個 CostControlRowItem 的佔比：類別合計 ÷ 支出總合 × 100%
        decimal grandTotal = expenseGrouped.Values.Sum();

        // 遞迴計算每個項目的佔比百分比
        void CalculatePercentages(List<CostControlRowItem> items)
        {
            foreach (var item in items)
            {
                // Every row, at any depth, is measured against the grand total of all grouped
                // expenses, including ones whose FinPayClass matches no active category. Parents
                // and children overlap, so the percentages across all levels can sum past 100. A
                // category of 500 out of 2000 shows 25.00.
                item.Percentage = grandTotal > 0
                    ? Math.Round(item.TotalSum / grandTotal * 100m, 2)
                    : 0;
                CalculatePercentages(item.Children);
            }
        }
        // An empty prefix makes root rows number "1", "2", and so on.
        var resultRows = BuildTree(null, "");
        CalculatePercentages(resultRows);

        return new FinancialCostControlResult { Items = resultRows, DateColumns = dateColumns };
    }

    #endregion

    #region 現金流量表（GetCashFlowReportAsync）

    /// <summary>
    /// Builds inflow and outflow lines per day or ISO week, an inflow subtotal, and a running
    /// balance that starts at zero, all keyed by the same ordered period labels.
    /// </summary>
    public async Task<CashFlowReportResult?> GetCashFlowReportAsync(
        DateTimeOffset startDate, DateTimeOffset endDate, string viewMode = "weekly")
    {
        #region step 1: 決定期間欄位

        // Same whole-day, end-exclusive range as the cost report.
        var startOfDay = new DateTimeOffset(startDate.Date, startDate.Offset);
        var endOfDay = new DateTimeOffset(endDate.Date, endDate.Offset).AddDays(1);

        // 計算總天數並判斷是否需要週報（每週）或日報（每日）
        int totalDays = (int)(endDate - startDate).TotalDays;
        // Weekly mode needs viewMode other than "daily" and a span of more than 45 days. Any other
        // string, or the default, behaves as weekly, so a 60-day default request is weekly and a
        // 30-day one is daily.
        bool isWeekly = !viewMode.Equals("daily", StringComparison.OrdinalIgnoreCase) && totalDays > 45;

        // 將時間轉換為期間標籤（weekly: 2026-W01, 2026-W02...；daily: 2026-01-01, 2026-01-02...）
        string GetPeriodLabel(DateTimeOffset date)
        {
            // Labels use the server's local time zone, for both the columns and the rows mapped
            // onto them.
            var localDate = date.ToLocalTime().Date;
            if (isWeekly)
            {
                // Week labels carry the ISO week-based year, so periods in different years keep
                // distinct labels.
                int week = ISOWeek.GetWeekOfYear(localDate);
                // The ISO week-based year is used, so a late-December day in week 1 of the next
                // year is labelled with that next year.
                return $"{ISOWeek.GetYear(localDate)}-W{week:D2}";
            }
            return localDate.ToString("yyyy-MM-dd");
        }

        // 產生連續的期間標籤
        var periodColumns = new List<string>();
        // The cursor starts at the raw startDate and steps 7 days in weekly mode. The last step
        // can jump past endDate while endDate's week is still unlisted, which the check below
        // repairs.
        var cursor = startDate;
        while (cursor <= endDate)
        {
            periodColumns.Add(GetPeriodLabel(cursor));
            cursor = isWeekly ? cursor.AddDays(7) : cursor.AddDays(1);
        }
        if (isWeekly && !periodColumns.Contains(GetPeriodLabel(endDate)))
            periodColumns.Add(GetPeriodLabel(endDate));

        // 依期間欄位彙總單一來源的金額
        CashFlowLineItem BuildLine<T>(string label, string category, IEnumerable<T> data,
            Func<T, decimal> amountSelector, Func<T, DateTimeOffset> dateSelector)
        {
            var line = new CashFlowLineItem
            {
                Label = label,
                Category = category,
                AmountByPeriod = new Dictionary<string, decimal>()
            };
            // Every period is seeded with 0 so all lines share the same keys. Rows whose label
            // matches no column are ignored.
            foreach (var p in periodColumns) line.AmountByPeriod[p] = 0;
            foreach (var row in data)
            {
                var periodLabel = GetPeriodLabel(dateSelector(row));
                // Amounts are added as absolute values, so a −200 row adds 200 to its line.
                if (line.AmountByPeriod.ContainsKey(periodLabel))
                    line.AmountByPeriod[periodLabel] += Math.Abs(amountSelector(row));
            }
            // The line total is the sum over the periods, so ignored rows are left out of it.
            line.TotalAmount = line.AmountByPeriod.Values.Sum();
            return line;
        }
        #endregion

        #region step 2: 查詢各流入/流出來源

        // The cashier inflow uses Fee, whereas the headline summary sums Price for the same kind
        // of rows.
        var feeInflowRows = await _orderCashierRepository.Query()
            .Where(c => !c.IsDeleted
                     && c.PayFeeType > OrderFinEnum.PayFeeType.ArOrderFee
                     && c.HeadTime >= startOfDay && c.HeadTime < endOfDay)
            .Select(c => new { c.Fee, c.HeadTime })
            .ToListAsync();

        var codInflowRows = await _orderRepository.Query()
            .Where(o => o.IsCod && o.CodPayState
                     && o.CodDate != null
                     && o.CodDate >= startOfDay && o.CodDate < endOfDay)
            .Select(o => new { o.CodFee, o.CodDate })
            .ToListAsync();

        // 已確定付款的支出（以付款日期 PaymentsDate 歸屬期間）
        var expensePayRows = await _expenseRepository.Query()
            .Where(e => !e.IsDeleted
                     && e.Status == ExpenseEnum.ExpenseState.Pay
                     && e.PaymentsDate != null
                     && e.PaymentsDate >= startOfDay && e.PaymentsDate < endOfDay)
            .Select(e => new { e.Price, e.PaymentsDate })
            .ToListAsync();

        // Repayments count once marked paid (IsNowPaid true) and are placed in a period by
        // FinPayTime.
        var loanPrincipalRows = await _repaymentRepository.Query()
            .Where(r => !r.IsDeleted && r.IsNowPaid == true
                     && r.FinPayTime != null
                     && r.FinPayTime >= startOfDay && r.FinPayTime < endOfDay)
            .Select(r => new { r.Amount, r.FinPayTime })
            .ToListAsync();
        #endregion

        #region step 3: 按期間分組建立各行

        var lineFeeInflow = BuildLine("建物年度管理費", "流入", feeInflowRows, r => r.Fee, r => r.HeadTime);
        // The query already excluded null CodDate, PaymentsDate and FinPayTime, so reading Value
        // here and below finds a value.
        var lineCodInflow = BuildLine("貨款代收", "流入", codInflowRows, r => r.CodFee, r => r.CodDate!.Value);

        var lineExpenses = BuildLine("營業費用", "流出", expensePayRows, r => r.Price, r => r.PaymentsDate!.Value);
        var linePrincipal = BuildLine("貸款償還", "流出", loanPrincipalRows, r => r.Amount, r => r.FinPayTime!.Value);

        #endregion

        #region step 4: 組裝報表結構

        // These two lists are what the running balance below adds and subtracts.
        var inflowLines = new List<CashFlowLineItem> { lineFeeInflow, lineCodInflow };
        var outflowLines = new List<CashFlowLineItem> { lineExpenses, linePrincipal };

        // The subtotal's TotalAmount is built from the two line totals, which equal the sums of
        // their per-period values.
        var operatingInflow = new CashFlowLineItem
        {
            Label = "累計流入與年度款項（資金池）",
            Category = "流入",
            AmountByPeriod = new Dictionary<string, decimal>(),
            TotalAmount = lineFeeInflow.TotalAmount + lineCodInflow.TotalAmount
        };
        foreach (var p in periodColumns)
            operatingInflow.AmountByPeriod[p] =
                lineFeeInflow.AmountByPeriod.GetValueOrDefault(p)
              + lineCodInflow.AmountByPeriod.GetValueOrDefault(p);

        // 計算每期累計餘額 = 前期末餘額 + 當期淨額（流入 - 流出）
        var balanceLine = new CashFlowLineItem
        {
            Label = "期末累計餘額",
            Category = "餘額",
            AmountByPeriod = new Dictionary<string, decimal>()
        };
        // The balance starts from zero, not from any bank balance. Inflows of 500 and 300 against
        // outflows of 200 and 400 give balances of 300, then 200.
        decimal runningBalance = 0;
        foreach (var period in periodColumns)
        {
            var inflow = inflowLines.Sum(i => i.AmountByPeriod.TryGetValue(period, out var a) ? a : 0);
            var outflow = outflowLines.Sum(o => o.AmountByPeriod.TryGetValue(period, out var a) ? a : 0);
            runningBalance += inflow - outflow;
            balanceLine.AmountByPeriod[period] = runningBalance;
        }
        // The total is the final running balance, which is the net of all periods.
        balanceLine.TotalAmount = runningBalance;

        #endregion

        #region step 5: 返回報表結果
        // NetOperatingCashFlow is total inflow minus total outflow, so it equals the balance
        // line's total.
        return new CashFlowReportResult
        {
            IsWeekly = isWeekly,
            PeriodColumns = periodColumns,
            InflowLines = inflowLines,
            PayExpenseLines = outflowLines,
            OperatingInflow = operatingInflow,
            ForwardedBalances = new List<CashFlowLineItem> { balanceLine },
            NetOperatingCashFlow = operatingInflow.TotalAmount - outflowLines.Sum(o => o.TotalAmount)
        };
        #endregion
    }
    #endregion

    #region 金流收款明細表（GetCashFlowDetailAsync）

    /// <summary>
    /// Lists cashier receipts and collected COD orders in the range, each tagged with the file code
    /// of a linked reconciliation batch, merged and sorted by time.
    /// </summary>
    public async Task<List<CashFlowOrderDetailItem>> GetCashFlowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
    {
        var startOfDay = new DateTimeOffset(startDate.Date, startDate.Offset);
        var endOfDay = new DateTimeOffset(endDate.Date, endDate.Offset).AddDays(1);

        var detailOrders = (await _orderCashierRepository.Query()
            .Where(o => !o.IsDeleted
                        && o.PayFeeType > OrderFinEnum.PayFeeType.ArOrderFee
                        && o.HeadTime >= startOfDay
                        && o.HeadTime < endOfDay)
            .Select(o => new { o.OrderId, o.HeadTime, o.Reason, o.Fee, o.CashierUsername, o.PayFeeType })
            .ToListAsync())
            .Select(o =>
            {
                // The order code is parsed from the Reason JSON only when Fee is non-zero.
                // Zero-fee rows keep a null code.
                string orderCode = null;
                string cashier = null;
                // Any exception is swallowed. A failed parse also skips the cashier lookup,
                // leaving both fields null for that row.
                try
                {
                    if (o.Fee != 0) orderCode = JsonSerializer.Deserialize<OrderFinController.ReasonDetailComparer>(o.Reason)?.OrderCode;
                    cashier = AppCommonStatics.Instance.MemberDataFromUserAccount(o.CashierUsername)?.Name;
                }
                catch { }
                return (o.OrderId, o.HeadTime, orderCode, o.Fee, cashier, o.PayFeeType);
            })
            .ToList();

        // An order with several cashier rows appears here more than once. Contains still matches
        // it a single time.
        var orderIds = detailOrders.Select(o => o.OrderId).ToList();

        // 查詢所有涉及訂單的對帳批次（ShopReConciliation）
        var reconRows = await _orderReconciliationRelRepository.Query()
            .Where(r => orderIds.Contains(r.OrderId) && !r.IsDeleted).Select(r => new { r.OrderId, r.ShopReConciliationId }).ToListAsync();
        // The batch ids come from the links loaded above. Id is cast to int to match
        // ShopReConciliationId.
        var recons = await _ShopreConciliationRepository.Query()
            .Where(r => reconRows.Select(rr => rr.ShopReConciliationId).ToList().Contains((int)r.Id) && !r.IsDeleted).Select(r => new { r.Id, r.FileCode }).ToListAsync();
        var fileCodeByReconId = recons.ToDictionary(r => (int)r.Id, r => r.FileCode);
        // Only links whose batch was found are kept. When an order has several batches, the first
        // link returned decides its file code.
        var reconMap = reconRows
            .Where(r => fileCodeByReconId.ContainsKey(r.ShopReConciliationId))
            .GroupBy(r => r.OrderId)
            .ToDictionary(g => g.Key, g => fileCodeByReconId[g.First().ShopReConciliationId]);

        // There is one detail item per cashier row, so one order can appear several times.
        var detailItems = detailOrders.Select(x => new CashFlowOrderDetailItem
        {
            OrderCode      = x.orderCode,     // 来自 ReasonDetailComparer.OrderCode（订单编号）
            HeadTime       = x.HeadTime,      // 交易时间
            Fee            = x.Fee,           // 收款金额
            CashierUsername = x.cashier,       // 收款人姓名
            PayFeeType     = x.PayFeeType.ToString(), // 收款方式
            ReconciliationCode = reconMap.TryGetValue(x.OrderId, out var code) ? code : null // 对账编号
        }).ToList();

        // The COD half repeats the same link-to-batch lookup, keyed by the order's own Id.
        var codDetailRows = await _orderRepository.Query()
            .Where(o => o.IsCod && o.CodPayState && o.CodDate != null && o.CodDate >= startOfDay && o.CodDate < endOfDay)
            .Select(o => new { o.Id, o.OrderCode, o.CodDate, o.CodFee, o.CashierUsername })
            .ToListAsync();
        var codOrderIds = codDetailRows.Select(r => r.Id).ToList();
        var codReconRows = await _orderReconciliationRelRepository.Query()
            .Where(r => codOrderIds.Contains(r.OrderId) && !r.IsDeleted)
            .Select(r => new { r.OrderId, r.ShopReConciliationId })
            .ToListAsync();
        var codRecons = await _ShopreConciliationRepository.Query()
            .Where(r => codReconRows.Select(rr => rr.ShopReConciliationId).ToList().Contains((int)r.Id) && !r.IsDeleted)
            .Select(r => new { r.Id, r.FileCode })
            .ToListAsync();
        var codFileCodeByReconId = codRecons.ToDictionary(r => (int)r.Id, r => r.FileCode);
        var codReconMap = codReconRows
            .Where(r => codFileCodeByReconId.ContainsKey(r.ShopReConciliationId))
            .GroupBy(r => r.OrderId)
            .ToDictionary(g => g.Key, g => codFileCodeByReconId[g.First().ShopReConciliationId]);
        // PayFeeType is the literal "COD". Here the cashier is the raw username, while cashier
        // rows carry the resolved member name.
        var codItems = codDetailRows.Select(x => new CashFlowOrderDetailItem
        {
            OrderCode = x.OrderCode,
            HeadTime = x.CodDate!.Value,
            Fee = x.CodFee,
            CashierUsername = x.CashierUsername,
            PayFeeType = "COD",
            ReconciliationCode = codReconMap.TryGetValue(x.Id, out var fc) ? fc : null
        }).ToList();

        // OrderBy is stable, so on equal HeadTime the cashier rows stay ahead of the COD rows.
        return detailItems.Concat(codItems).OrderBy(x => x.HeadTime).ToList();
    }

    #endregion

    #region 支出付款日期補齊

    /// <summary>
    /// 為已付款但缺少付款日期的支出補上 PaymentsDate：
    /// 優先取付款狀態歷程的建立時間，否則以異動時間 UpdatedTime 替代。
    /// 回傳更新筆數。
    /// </summary>
    public async Task<int> BackfillExpensePaymentsDateAsync()
    {
        // Full entities are loaded because each one is modified and saved below.
        var expenses = await _expenseRepository.Query()
            .Where(e => !e.IsDeleted
                     && e.Status == ExpenseEnum.ExpenseState.Pay
                     && e.PaymentsDate == null)
            .ToListAsync();

        // With nothing to fill, the method returns 0 without querying history.
        if (!expenses.Any()) return 0;

        var expenseIds = expenses.Select(e => e.Id).ToList();
        // Sorting is newest first, so the FirstOrDefault below takes the latest Pay transition.
        // The cost report takes the earliest. Deleted history rows are not filtered out here.
        var histories = await _expenseHistoryRepository.Query()
            .Where(h => expenseIds.Contains(h.ExpenseId) && h.NewStatus == ExpenseEnum.ExpenseState.Pay)
            .OrderByDescending(h => h.CreatedTime)
            .ToListAsync();

        int updatedCount = 0;
        foreach (var expense in expenses)
        {
            var paidHistory = histories.FirstOrDefault(h => h.ExpenseId == expense.Id);
            expense.PaymentsDate = paidHistory?.CreatedTime ?? expense.UpdatedTime;
            // Each loaded expense gets its own update call and is counted, so the result equals
            // the number of expenses loaded.
            await _expenseRepository.UpdateAsync(expense);
            updatedCount++;
        }

        return updatedCount;
    }

    #endregion
}
