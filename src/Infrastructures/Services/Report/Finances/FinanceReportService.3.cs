using Dapper;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Requests.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using DataEnums = Lada.Framework.Data.Enums;
using System.Data;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

public partial class FinanceReportService : IFinanceReportService
{
    /// <summary>
    /// Row shape returned by sp_SearchCodDebtByCustomer. Dapper maps columns by name, so renaming a
    /// property breaks the mapping silently.
    /// </summary>
    private class CodDebtSpRow
    {
        public int RowNum { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalCollectAmount { get; set; }
        public decimal TotalFeeAmount { get; set; }
        public decimal NetDebt { get; set; }
        public int TotalRecord { get; set; }
    }
    
    private class CustomerDebtSpRow
    {
        public int RowNum { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int SaleId { get; set; }
        public string SaleName { get; set; } = string.Empty;
        public decimal TotalDebt { get; set; }
        public int OrderCount { get; set; }
        public DateTimeOffset? OldestOrderDate { get; set; }
        public decimal PendingDebt { get; set; }
        public int PendingCount { get; set; }
        public decimal InProgressDebt { get; set; }
        public int InProgressCount { get; set; }
        public decimal DeliveredDebt { get; set; }
        public int DeliveredCount { get; set; }
        public int TotalRecord { get; set; }
    }

    /// <summary>
    /// Returns one page of per-customer collect-on-delivery balances. A null param is replaced by
    /// an empty one, so every paging and sort value falls back to the defaults below.
    /// </summary>
    public async Task<SmartTableResult<CodDebtByCustomerItem>> SearchCodDebtByCustomerAsync(SmartTableParam? param)
    {
        param ??= new SmartTableParam();
        
        var parameters = new DynamicParameters();
        string? keyword = null;
        if (param.Search?.PredicateObject is not null)
        {
            // Keyword is read through dynamic, so the member is bound at run time against whatever
            // object the client sent, and the compiler does not check it.
            dynamic searchObj = param.Search.PredicateObject;
            if (searchObj.Keyword != null)
                keyword = searchObj.Keyword.ToString().Trim();
        }

        // A blank or all-whitespace keyword is sent as a database null rather than as an empty
        // string.
        parameters.Add("Keyword", string.IsNullOrEmpty(keyword) ? null : keyword);
        // Defaults are page 1, 15 rows, sorted by NetDebt with largest first. Sort and paging are
        // applied inside the stored procedure, not here.
        parameters.Add("PageIndex", param.Pagination?.PageIndex ?? 1);
        parameters.Add("PageSize", param.Pagination?.PageSize ?? 15);
        parameters.Add("SortPredicate", param.Sort?.Predicate ?? "NetDebt");
        parameters.Add("SortReverse", param.Sort?.Reverse ?? true);

        var rows = (await _dbConnection.QueryAsync<CodDebtSpRow>(
            "sp_SearchCodDebtByCustomer",
            parameters,
            commandType: CommandType.StoredProcedure)).ToList();

        // The procedure repeats the full match count on every row, so the first row is enough. An
        // empty page gives a total of 0 and 0 pages.
        var totalRecord = rows.FirstOrDefault()?.TotalRecord ?? 0;

        var items = rows.Select(r => new CodDebtByCustomerItem
        {
            CustomerId = r.CustomerId,
            CustomerName = r.CustomerName,
            OrderCount = r.OrderCount,
            TotalCollectAmount = r.TotalCollectAmount,
            TotalFeeAmount = r.TotalFeeAmount,
            NetDebt = r.NetDebt
        }).ToList();

        return new SmartTableResult<CodDebtByCustomerItem>
        {
            Items = items,
            TotalRecord = totalRecord,
            NumberOfPages = (int)Math.Ceiling((double)totalRecord / (param.Pagination?.PageSize ?? 15))
        };
    }

    private class FeeInflowSpRow
    {
        public string PeriodKey { get; set; } = string.Empty;
        public decimal TotalFee { get; set; }
        public int OrderCount { get; set; }
    }

    private class CodInflowSpRow
    {
        public string PeriodKey { get; set; } = string.Empty;
        public decimal TotalAmount { get; set; }
        public int OrderCount { get; set; }
    }
    
    /// <summary>
    /// Builds the fee-side inflow report. The first four queries read only a one-day window after
    /// the requested range. The order and fuel detail queries read the requested days themselves.
    /// </summary>
    public async Task<CashFlowInflowDetailResult> GetFeeInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
    {
        var startOfDay = startDate.Date;
        // This is the last tick of the end date, so the inclusive <= comparisons cover the whole
        // day. For example, an end date of 10 March becomes 10 March 23:59:59.9999999.
        var endOfDay = endDate.Date.AddDays(1).AddTicks(-1);

        // Adding one day to the last tick gives 23:59:59.9999999 on the next day. detailEnd is
        // rebuilt with zero offset at 23:59:59 on that same calendar date.
        var detailStart = endOfDay.AddDays(1);
        var detailEnd = new DateTimeOffset(detailStart.Year, detailStart.Month, detailStart.Day, 23, 59, 59, TimeSpan.Zero);

        // NOLOCK reads uncommitted rows, so totals can include changes that are later rolled back.
        var orders = (await _dbConnection.QueryAsync<(DateTimeOffset ActiveDate, string Code, int Id, string CustomerName, decimal Fee, DataEnums.OrderFinEnum.PayFeeType PayFeeType)>(@"
            SELECT o.ActiveDate, o.Code, o.Id, ISNULL(c.Fullname, '') AS CustomerName, ISNULL(o.Fee, 0) AS Fee, o.PayFeeType
            FROM dbo.[Order] o WITH(NOLOCK)
            LEFT JOIN dbo.Customer c WITH (NOLOCK) ON c.Id = o.CustomerId
            WHERE o.Deleted = 0
            AND o.PayFeeType = @PayFeeType
            AND o.Fee IS NOT NULL AND o.Fee > 0
            AND o.ActiveDate >= @DetailStart AND o.ActiveDate <= @DetailEnd
            ORDER BY o.ActiveDate, o.Id",
            new { PayFeeType = (int)DataEnums.OrderFinEnum.PayFeeType.Online, DetailStart = detailStart, DetailEnd = detailEnd }
        )).ToList();

        var fuelRows = (await _dbConnection.QueryAsync<(int RowNum, int Id, int VehicleId, int? TripId, int? GroupId, decimal Amount, DateTimeOffset? EffectiveDate, decimal Rate)>(@"
            SELECT 
                ROW_NUMBER() OVER (ORDER BY fe.EffectiveDate DESC, fe.Id) AS RowNum,
                fe.Id,
                fe.VehicleId,
                fe.TripId,
                fe.GroupId,
                fe.Amount,
                fe.EffectiveDate,
                ISNULL(fe.Rate, 0) AS Rate
            FROM dbo.FuelExpense fe WITH(NOLOCK)
            WHERE fe.Deleted = 0
            AND fe.EffectiveDate >= @StartDate AND fe.EffectiveDate <= @EndDate",
            new { StartDate = detailStart, EndDate = detailEnd }
        )).ToList();

        var loanRows = (await _dbConnection.QueryAsync<(int RowNum, int Id, string ContractNumber, int LatePenaltyDays, int PaymentDay, decimal PrincipalRate, decimal InterestRate, DateTimeOffset DueDate, decimal ActualPaidAmount, DateTimeOffset? ActualPaidDate, decimal LateFee)>(@"
            SELECT 
                ROW_NUMBER() OVER (ORDER BY l.ContractNumber) AS RowNum,
                l.Id,
                l.ContractNumber,
                l.LatePenaltyDays,
                l.PaymentDay,
                ISNULL(i.PrincipalRate, 0) AS PrincipalRate,
                ISNULL(i.InterestRate, 0) AS InterestRate,
                lps.DueDate,
                ISNULL(lps.ActualPaidAmount, 0) AS ActualPaidAmount,
                lps.ActualPaidDate,
                ISNULL(lps.LateFee, 0) AS LateFee
            FROM dbo.Loan l WITH(NOLOCK)
            INNER JOIN dbo.LoanPaymentSchedule lps WITH(NOLOCK) ON lps.LoanId = l.Id AND lps.Deleted = 0
            INNER JOIN dbo.Invest i WITH(NOLOCK) ON l.InvestId = i.Id
            WHERE l.Deleted = 0 AND l.Status = @Status
            AND lps.ActualPaidDate >= @StartDate AND lps.ActualPaidDate <= @EndDate
            AND lps.ActualPaidAmount > 0",
            new { Status = (int)DataEnums.LoanEnum.LoanStatus.InProgress, StartDate = detailStart, EndDate = detailEnd }
        )).ToList();

        var maintenanceRows = (await _dbConnection.QueryAsync<(int RowNum, int Id, DateTimeOffset ReceiptDate, string Code, string Description, decimal TotalAmount)>(@"
            SELECT 
                ROW_NUMBER() OVER (ORDER BY ir.ReceiptDate DESC, ir.Id) AS RowNum,
                ir.Id,
                ir.ReceiptDate,
                ir.Code,
                ir.Description,
                ir.TotalAmount
            FROM dbo.InventoryReceipt ir WITH(NOLOCK)
            WHERE ir.Deleted = 0 AND ir.IsApproved = 1
            AND ir.ReceiptDate >= @StartDate AND ir.ReceiptDate <= @EndDate", 
            new { StartDate = detailStart, EndDate = detailEnd }
        )).ToList();

        var detailItems = new List<CashFlowInflowDetailItem>();

        foreach (var o in orders)
        {
            // RowNum counts across all sources in the order they are appended: fees, fuel, loans,
            // then receipts. Reordering the loops renumbers every line.
            detailItems.Add(new CashFlowInflowDetailItem
            {
                RowNum = detailItems.Count + 1,
                Date = o.ActiveDate,
                Code = o.Code,
                ObjectCode = o.Id,
                ObjectName = o.CustomerName,
                Amount = o.Fee,
                Type = CashFlowInflowType.Fee,
            });
        }

        foreach (var f in fuelRows)
        {
            // A fuel row without an effective date is stamped with the current time, so its date
            // changes from call to call.
            var effDate = f.EffectiveDate ?? DateTimeOffset.Now;
            var refId = f.TripId ?? f.GroupId;
            // TripId takes precedence over GroupId. For example, trip 12 and expense 7 gives
            // "G12T7F", and no trip or group gives "F7F". The same format is repeated for the
            // grouped fuel rows further down.
            string fuelInvoiceCode = refId.HasValue ? $"G{refId}T{f.Id}F" : $"F{f.Id}F";
            
            detailItems.Add(new CashFlowInflowDetailItem
            {
                RowNum = detailItems.Count + 1,
                Date = effDate,
                Code = fuelInvoiceCode,
                ObjectCode = f.VehicleId,
                ObjectName = $"{f.Rate * 100}%",
                Amount = f.Amount,
                Type = CashFlowInflowType.Fee
            });
        }

        foreach (var l in loanRows)
        {
            var totalThisLoan = l.InterestRate + l.PrincipalRate;
            // The paid amount is split in proportion to the two rates. For example, a principal
            // rate of 2, an interest rate of 1 and 300 paid gives 200 principal and 100 interest.
            // When both rates are 0 the whole amount counts as principal, which avoids dividing by
            // zero.
            var principalPortion = totalThisLoan > 0 ? l.ActualPaidAmount * (l.PrincipalRate / totalThisLoan) : l.ActualPaidAmount;
            var interestPortion = totalThisLoan > 0 ? l.ActualPaidAmount * (l.InterestRate / totalThisLoan) : 0;

            // A penalty is shown only when the payment date is after the due date. It scales the
            // interest portion by LatePenaltyDays, the numeric code of the char constant, and
            // 50/10000. It is display text only, and Amount stays the full paid amount.
            var penaltyAmount = l.ActualPaidDate.HasValue && l.DueDate < l.ActualPaidDate.Value
                ? (interestPortion * l.LatePenaltyDays * '\u0164') * 50 / 10000
                : 0;

            detailItems.Add(new CashFlowInflowDetailItem
            {
                RowNum = detailItems.Count + 1,
                Date = l.ActualPaidDate ?? DateTimeOffset.Now,
                Code = l.ContractNumber,
                ObjectCode = l.Id,
                ObjectName = $"Gốc: {(int)principalPortion:N0} | Lãi: {(int)interestPortion:N0} | Phạt: {(int)penaltyAmount:N0}",
                Amount = l.ActualPaidAmount,
                Type = CashFlowInflowType.LoanRepayment,
            });
        }

        foreach (var m in maintenanceRows)
        {
            detailItems.Add(new CashFlowInflowDetailItem
            {
                RowNum = detailItems.Count + 1,
                Date = m.ReceiptDate,
                Code = m.Code,
                ObjectCode = m.Id,
                ObjectName = $"Thu lương NV: {m.Description?.Replace("Thu tiền lương NV: ", "Thu tiền lương NV")}",
                Amount = m.TotalAmount,
                Type = CashFlowInflowType.OtherDeposit,
            });
        }
        
        // Fee orders inside the requested days, without NOLOCK. They feed the paged tab, not
        // Details.
        var orderDetails = (await _dbConnection.QueryAsync<(int RowNum, int OrderId, string Code, DateTimeOffset ActiveInvoiceDate, decimal Fee)>(@"
            SELECT ROW_NUMBER() OVER (ORDER BY o.ActiveDate, o.Id) AS RowNum, o.Id AS OrderId, o.Code, o.ActiveDate AS ActiveInvoiceDate, o.Fee
            FROM dbo.[Order] o
            WHERE o.Deleted = 0 AND o.PayFeeType = @PivotPayFeeType AND o.Fee IS NOT NULL AND o.Fee > 0
              AND o.ActiveDate >= @StartDate AND o.ActiveDate <= @EndDate
        ", new { PivotPayFeeType = (int)DataEnums.OrderFinEnum.PayFeeType.Online, StartDate = startOfDay, EndDate = endOfDay })).ToList();
        
        var fuelDetails = (await _dbConnection.QueryAsync<(int RowNum, int Id, int? TripId, int? GroupId, DateTimeOffset? EffectiveDate, decimal Amount, string OrderCode)>(@"
            SELECT ROW_NUMBER() OVER (ORDER BY fe.EffectiveDate DESC, fe.Id) AS RowNum, fe.Id, fe.TripId, fe.GroupId, fe.EffectiveDate, fe.Amount, po.Code AS OrderCode
            FROM dbo.FuelExpense fe
            LEFT JOIN dbo.TripGroup tg ON fe.GroupId = tg.Id AND tg.Deleted = 0
            LEFT JOIN dbo.Trip t ON t.Id = ISNULL(fe.TripId, tg.TripId) AND t.Deleted = 0
            LEFT JOIN dbo.Waybill waybill ON waybill.Id = t.WaybillId AND waybill.Deleted = 0
            LEFT JOIN dbo.OrderGroup og ON og.Id = waybill.RefId AND waybill.WaybillType = 2 AND og.Deleted = 0
            LEFT JOIN dbo.[Order] po ON po.Id = ISNULL(waybill.OrderId, og.OrderId) AND po.Deleted = 0
            WHERE fe.Deleted = 0 AND fe.EffectiveDate >= @StartDate AND fe.EffectiveDate <= @EndDate
        ", new { StartDate = startOfDay, EndDate = endOfDay })).ToList();

        // Orders still in Await5500 whose ActiveDate falls after the requested end.
        var await5500Details = (await _dbConnection.QueryAsync<(int RowNum, int OrderId, string Code, DateTimeOffset ActiveInvoiceDate, decimal Fee)>(@"
            SELECT ROW_NUMBER() OVER (ORDER BY o.ActiveDate, o.Id) AS RowNum, o.Id AS OrderId, o.Code, o.ActiveDate AS ActiveInvoiceDate, o.Fee
            FROM dbo.[Order] o
            WHERE o.Deleted = 0 AND o.PayFeeType = @PivotPayFeeType AND o.Fee IS NOT NULL AND o.Fee > 0
              AND o.Status = @Await5500 AND o.ActiveDate > @EndDate
        ", new { PivotPayFeeType = (int)DataEnums.OrderFinEnum.PayFeeType.Online, EndDate = endOfDay, Await5500 = (int)DataEnums.OrderFinEnum.OrderStatus.Await5500 })).ToList();

        // Groups by order. RowNum 0 is a placeholder that the paging step overwrites.
        var await5500Grouped = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(await5500Details, x => x.OrderId), g =>
        {
            var first = System.Linq.Enumerable.First(g);
            return new CashFlowOrderDetailItem
            {
                RowNum = 0,
                Id = first.OrderId,
                Code = first.Code,
                ActiveInvoiceDate = first.ActiveInvoiceDate,
                Action = "Chuyển 5500",
                Fee = System.Linq.Enumerable.Sum(g, x => x.Fee),
                TabType = CashFlowOrderTabType.Await5500
            };
        });

        var result = new CashFlowInflowDetailResult
        {
            StartDate = startDate,
            EndDate = endDate,
            Details = detailItems
        };
        
        // Adds one zero-amount closing entry per day, from the day after endOfDay through
        // detailEnd.
        var forwardCloseStartDate = endOfDay.AddDays(1);
        for (var d = forwardCloseStartDate; d <= detailEnd; d = d.AddDays(1))
            result.ClosingBalances.Add(new CashFlowClosingBalanceItem { Date = d, Amount = 0, OrderCount = 0 });

        // Groups by calendar day, not by order, so each row stands for one day. Id, Code and
        // RowNum come from the earliest order of that day, because the query is sorted by
        // ActiveDate and Id. Fee is the sum for the day.
        var orderGroupedByDate = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(orderDetails, x => x.ActiveInvoiceDate.Date), g =>
        {
            var first = System.Linq.Enumerable.First(g);
            return new CashFlowOrderDetailItem
            {
                RowNum = first.RowNum,
                Id = first.OrderId,
                Code = first.Code,
                ActiveInvoiceDate = first.ActiveInvoiceDate,
                Fee = System.Linq.Enumerable.Sum(g, x => x.Fee),
                TabType = CashFlowOrderTabType.Normal
            };
        });

        // Fuel rows without a date fall into today's group.
        var fuelGroupedByDate = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(fuelDetails, x => (x.EffectiveDate ?? DateTimeOffset.Now).Date), g =>
        {
            var first = System.Linq.Enumerable.First(g);
            var effDate = first.EffectiveDate ?? DateTimeOffset.Now;
            var refId = first.TripId ?? first.GroupId;
            string fuelInvoiceCode = refId.HasValue ? $"G{refId}T{first.Id}F" : $"F{first.Id}F";
            var descSb = new System.Text.StringBuilder();
            // Lists each distinct linked order code once, each followed by ';'. Rows with no
            // linked order add nothing.
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(g, x => x.OrderCode != null), x => x.OrderCode)))
                .ForEach(v => descSb.Append($"Cấp nhiên liệu cho đơn {v};"));
            return new CashFlowOrderDetailItem
            {
                RowNum = first.RowNum,
                Id = first.Id,
                Code = fuelInvoiceCode,
                ActiveInvoiceDate = effDate,
                Action = descSb.ToString(),
                Fee = System.Linq.Enumerable.Sum(g, x => x.Amount),
                TabType = CashFlowOrderTabType.Normal
            };
        });

        // The three sources are merged before sorting, so the newest ActiveInvoiceDate across all
        // of them comes first.
        var allItemsCur = orderGroupedByDate.Concat(fuelGroupedByDate).Concat(await5500Grouped).ToList();

        var totalCount = System.Linq.Enumerable.Count(allItemsCur);
        var pageSize = 15;
        var pageIndex = 1;
        // pageIndex is fixed at 1, so only the first 15 items are returned. TotalRecord still
        // counts them all.
        var paged = System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(allItemsCur, x => x.ActiveInvoiceDate), (pageIndex - 1) * pageSize), pageSize).Select((x, i) =>
        {
            // RowNum is overwritten on the grouped objects themselves, replacing the values set
            // during grouping.
            x.RowNum = (pageIndex - 1) * pageSize + i + 1;
            return x;
        }).ToList();

        result.PagedItems = new SmartTableResult<CashFlowOrderDetailItem>
        {
            Items = paged,
            TotalRecord = totalCount,
            NumberOfPages = (int)Math.Ceiling((double)totalCount / pageSize)
        };

        return result;
    }

    /// <summary>
    /// Builds the collect-on-delivery inflow report for the requested days, plus a paged list of
    /// orders.
    /// </summary>
    public async Task<CashFlowInflowDetailResult> GetCodInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
    {
        var startOfDay = startDate.Date;
        var endOfDay = endDate.Date.AddDays(1).AddTicks(-1);

        // Orders still held in ReviewCollected at step 7 whose effective date is before the start
        // day. The effective date is the latest SecondPay history value, or ActiveDate when there
        // is none. TRY_CAST turns an unparseable value into NULL, which falls back to ActiveDate.
        var cod5500 = (await _dbConnection.QueryAsync<(DateTimeOffset ActiveDate, string Code, int Id, string CustomerName, decimal Amount, DataEnums.OrderFinEnum.PayFeeType PayFeeType, DataEnums.OrderFinEnum.OrderStatus Status, string AttachmentUrl, DateTimeOffset? PayOnlineActionTime)>(
            @"WITH LatestAction AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId,
                       ROW_NUMBER() OVER (PARTITION BY oh.OrderId, oh.ConfigKeyId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId, @ColAmountId)
            )
            SELECT o.ActiveDate, o.Code, o.Id, ISNULL(c.Fullname, 'Khách hàng') as CustomerName, ISNULL(o.Amount, 0) as Amount, 
                o.PayFeeType, o.Status, o.AttachmentUrl,
                pay_2.LatestActualEnterDate AS PayOnlineActionTime
            FROM dbo.[Order] o WITH(NOLOCK)
            LEFT JOIN dbo.Customer c WITH (NOLOCK) ON c.Id = o.CustomerId
            OUTER APPLY (
                SELECT TOP 1 TRY_CAST(NewValue AS DATETIMEOFFSET) AS LatestActualEnterDate
                FROM LatestAction
                WHERE OrderId = o.Id AND ConfigKeyId = @SecondPayId AND rn = 1
            ) pay_2
            WHERE o.Deleted = 0
              AND o.Status = @ReviewCollectedStatus
              AND o.CollectedAtStep7 = @CollectedAtStep7Enum
              AND COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) < @StartDate
            ORDER BY COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate), o.Id",
                new 
                { 
                    StartDate = startOfDay, 
                    ReviewCollectedStatus = (int)DataEnums.OrderFinEnum.OrderStatus.ReviewCollected, 
                    CollectedAtStep7Enum = (int)DataEnums.OrderFinEnum.ReviewCollectedStatus.StayAtStep7, 
                    SecondPayId = 3, 
                    ColAmountId = 4 
                }
            )).ToList();

        // Orders whose latest SecondPay entry made inside the range holds a time inside the range,
        // plus step-7 orders activated inside the range. Only history rows modified within the
        // range are considered.
        var codRows = (await _dbConnection.QueryAsync<(DateTimeOffset ActiveDate, string Code, int Id, string CustomerName, decimal Amount, DataEnums.OrderFinEnum.PayFeeType PayFeeType, DataEnums.OrderFinEnum.OrderStatus Status, string AttachmentUrl, DateTimeOffset? PayOnlineActionTime)>(
            @"WITH LatestAction AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                    ROW_NUMBER() OVER (PARTITION BY oh.OrderId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
                  AND oh.ModifiedOnDateUtc >= @StartDate AND oh.ModifiedOnDateUtc <= @EndDate
            ),
            LatestActionInRange AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                    ROW_NUMBER() OVER (PARTITION BY oh.OrderId, oh.ConfigKeyId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
                  AND oh.ModifiedOnDateUtc >= @StartDate AND oh.ModifiedOnDateUtc <= @EndDate
            )
            SELECT o.ActiveDate, o.Code, o.Id, ISNULL(c.Fullname, 'Khách hàng') as CustomerName, ISNULL(o.Amount, 0) as Amount, 
                o.PayFeeType, o.Status, o.AttachmentUrl,
                pay_2.LatestActualEnterDate AS PayOnlineActionTime
            FROM dbo.[Order] o WITH(NOLOCK)
            LEFT JOIN dbo.Customer c WITH (NOLOCK) ON c.Id = o.CustomerId
            OUTER APPLY (
                SELECT TOP 1 TRY_CAST(NewValue AS DATETIMEOFFSET) AS LatestActualEnterDate
                FROM LatestActionInRange
                WHERE OrderId = o.Id AND ConfigKeyId = @SecondPayId AND rn = 1
            ) pay_2
            WHERE o.Deleted = 0
              AND (
                  (
                      pay_2.LatestActualEnterDate >= @StartDate AND pay_2.LatestActualEnterDate <= @EndDate
                  )
                  OR 
                  (
                      o.Status = @ReviewCollectedStatus 
                      AND o.CollectedAtStep7 = @CollectedAtStep7Enum
                      AND o.ActiveDate >= @StartDate AND o.ActiveDate <= @EndDate
                  )
              )
            ORDER BY COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate), o.Id;",
                new 
                { 
                    StartDate = startOfDay, 
                    EndDate = endOfDay, 
                    ReviewCollectedStatus = (int)DataEnums.OrderFinEnum.OrderStatus.ReviewCollected, 
                    CollectedAtStep7Enum = (int)DataEnums.OrderFinEnum.ReviewCollectedStatus.StayAtStep7, 
                    SecondPayId = 3, 
                    ColAmountId = 4 
                }
            )).ToList();

        var detailItems = new List<CashFlowInflowDetailItem>();

        foreach (var e in cod5500)
        {
            // The IN5500 suffix marks held orders, while plain IN is used for codRows. That is how
            // the two sets can be told apart in Details.
            var codInvoiceCode = $"DH{e.Id}IN5500";
            // These checks use the raw startDate and endDate, not the whole-day bounds used by the
            // queries.
            bool actionTimeExist = e.PayOnlineActionTime.HasValue && e.PayOnlineActionTime.Value >= startDate && e.PayOnlineActionTime.Value <= endDate;
            bool activeDateExist = e.ActiveDate >= startDate && e.ActiveDate <= endDate;

            // Both branches build the same item except for Date. The first uses ActiveDate, the
            // second uses the payment time when there is one.
            if (!actionTimeExist && activeDateExist)
            {
                detailItems.Add(new CashFlowInflowDetailItem
                {
                    RowNum = detailItems.Count + 1,
                    Date = e.ActiveDate,
                    Code = codInvoiceCode,
                    ObjectCode = e.Id,
                    ObjectName = $"{e.CustomerName} - {e.Code}",
                    Amount = e.Amount,
                    Type = CashFlowInflowType.CodCollection,
                    AttachmentUrl = e.AttachmentUrl
                });
            }
            else
            {
                var dateToUse = e.PayOnlineActionTime ?? e.ActiveDate;

                detailItems.Add(new CashFlowInflowDetailItem
                {
                    RowNum = detailItems.Count + 1,
                    Date = dateToUse,
                    Code = codInvoiceCode,
                    ObjectCode = e.Id,
                    ObjectName = $"{e.CustomerName} - {e.Code}",
                    Amount = e.Amount,
                    Type = CashFlowInflowType.CodCollection,
                    AttachmentUrl = e.AttachmentUrl
                });
            }
        }

        foreach (var r in codRows)
        {
            var dateToUse = r.PayOnlineActionTime ?? r.ActiveDate;

            detailItems.Add(new CashFlowInflowDetailItem
            {
                RowNum = detailItems.Count + 1,
                Date = dateToUse,
                Code = $"DH{r.Id}IN",
                ObjectCode = r.Id,
                ObjectName = $"{r.CustomerName} - {r.Code}",
                Amount = r.Amount,
                Type = CashFlowInflowType.CodCollection,
                AttachmentUrl = r.AttachmentUrl
            });
        }
        // One row per order, with ActionTime from the latest in-range SecondPay entry used as
        // Action. The second OR branch also admits any order not in ReviewCollected that was
        // activated by the end date.
        var orderDetails = (await _dbConnection.QueryAsync<(int RowNum, int OrderId, string Code, string Action, DateTimeOffset ActiveInvoiceDate, decimal Fee)>(
            @"WITH LatestAction AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                    ROW_NUMBER() OVER (PARTITION BY oh.OrderId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
                  AND oh.ModifiedOnDateUtc >= @StartDate AND oh.ModifiedOnDateUtc <= @EndDate
            ),
            LatestActionInRange AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                    ROW_NUMBER() OVER (PARTITION BY oh.OrderId, oh.ConfigKeyId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
                  AND oh.ModifiedOnDateUtc >= @StartDate AND oh.ModifiedOnDateUtc <= @EndDate
            )
            SELECT ROW_NUMBER() OVER (ORDER BY COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate), o.Id) AS RowNum, o.Id AS OrderId, o.Code, 
                pay_2.AllperiodDescription AS Action, 
                COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) AS ActiveInvoiceDate, o.Amount AS Fee 
            FROM dbo.[Order] o WITH(NOLOCK)
            OUTER APPLY (
                SELECT TOP 1 TRY_CAST(NewValue AS DATETIMEOFFSET) AS LatestActualEnterDate, ActionTime AS AllperiodDescription
                FROM LatestActionInRange
                WHERE OrderId = o.Id AND ConfigKeyId = @SecondPayId AND rn = 1
            ) pay_2
            WHERE o.Deleted = 0 AND o.Amount IS NOT NULL AND o.Amount > 0
            AND (
                (COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) >= @StartDate AND COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) <= @EndDate)
                OR
                (
                    o.Status <> @ReviewCollectedStatus 
                    AND o.ActiveDate <= @EndDate
                    AND NOT (
                        COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) >= @StartDate 
                        AND COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) <= @EndDate
                    )
                )
            )
            ORDER BY COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate), o.Id",
            new { StartDate = startOfDay, EndDate = endOfDay, ReviewCollectedStatus = (int)DataEnums.OrderFinEnum.OrderStatus.ReviewCollected, SecondPayId = 3 }
        )).ToList();

        // Uses the same filter as the query above, but reads history from the start day with no
        // upper bound, so the same order can appear in both tabs.
        var await5500Details = (await _dbConnection.QueryAsync<(int OrderId, string Code, DateTimeOffset ActiveInvoiceDate, decimal Fee, int Status)>(@"
            WITH LatestAction AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                       ROW_NUMBER() OVER (PARTITION BY oh.OrderId, oh.ConfigKeyId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
            ),
            LatestActionInRange AS (
                SELECT oh.OrderId, oh.OldValue, oh.NewValue, oh.Action, oh.ConfigKeyId, oh.ActionTime,
                       ROW_NUMBER() OVER (PARTITION BY oh.OrderId, oh.ConfigKeyId ORDER BY oh.ModifiedOnDateUtc DESC) as rn
                FROM dbo.OrderHistory oh WITH(NOLOCK)
                WHERE oh.ConfigKeyId IN (@SecondPayId)
                  AND oh.ModifiedOnDateUtc >= @StartDate
            )
            SELECT o.Id AS OrderId, o.Code, 
                COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) AS ActiveInvoiceDate, 
                o.Amount AS Fee,
                o.Status AS Status
            FROM dbo.[Order] o WITH(NOLOCK)
            OUTER APPLY (
                SELECT TOP 1 TRY_CAST(NewValue AS DATETIMEOFFSET) AS LatestActualEnterDate, ActionTime AS AllperiodDescription
                FROM LatestActionInRange
                WHERE OrderId = o.Id AND ConfigKeyId = @SecondPayId AND rn = 1
            ) pay_2
            WHERE o.Deleted = 0 AND o.Amount IS NOT NULL AND o.Amount > 0
            AND (
                (COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) >= @StartDate AND COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) <= @EndDate)
                OR
                (
                    o.Status <> @ReviewCollectedStatus 
                    AND o.ActiveDate <= @EndDate
                    AND NOT (
                        COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) >= @StartDate 
                        AND COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate) <= @EndDate
                    )
                )
            )
            ORDER BY COALESCE(pay_2.LatestActualEnterDate, o.ActiveDate), o.Id",
            new { StartDate = startOfDay, EndDate = endOfDay, ReviewCollectedStatus = (int)DataEnums.OrderFinEnum.OrderStatus.ReviewCollected, SecondPayId = 3 }
        )).ToList();

        // Collapses rows by order. Action joins the distinct non-empty values with commas, and Fee
        // sums every row of the order.
        var orderGrouped = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(orderDetails, x => x.OrderId), g =>
        {
            var first = System.Linq.Enumerable.First(g);
            var mergedAction = string.Join(",", System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(g, x => x.Action), a => !string.IsNullOrEmpty(a))));
            return new CashFlowOrderDetailItem
            {
                RowNum = first.RowNum,
                Id = first.OrderId,
                Code = first.Code,
                ActiveInvoiceDate = first.ActiveInvoiceDate,
                Action = mergedAction,
                Fee = System.Linq.Enumerable.Sum(g, x => x.Fee),
                TabType = CashFlowOrderTabType.Normal
            };
        });

        // RowNum 0 is a placeholder that the paging step overwrites.
        var await5500Grouped = System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(await5500Details, x => x.OrderId), g =>
        {
            var first = System.Linq.Enumerable.First(g);
            return new CashFlowOrderDetailItem
            {
                RowNum = 0,
                Id = first.OrderId,
                Code = first.Code,
                ActiveInvoiceDate = first.ActiveInvoiceDate,
                Action = "Chuyển thu 5500",
                Fee = System.Linq.Enumerable.Sum(g, x => x.Fee),
                TabType = CashFlowOrderTabType.Await5500
            };
        });

        // Orders from both tabs are merged before the newest-first sort.
        var allItemsCur = orderGrouped.Concat(await5500Grouped).ToList();

        var result = new CashFlowInflowDetailResult
        {
            StartDate = startDate,
            EndDate = endDate,
            Details = detailItems
        };
        
        var forwardCloseStartDate = endOfDay.AddDays(1);
        for (var d = forwardCloseStartDate; d <= endDate; d = d.AddDays(1))
            result.ClosingBalances.Add(new CashFlowClosingBalanceItem { Date = d, Amount = 0, OrderCount = 0 });
        var pageSize = 15;
        var pageIndex = 1;
        var totalCount = System.Linq.Enumerable.Count(allItemsCur);
        // pageIndex is fixed at 1, so only the first 15 items are returned. RowNum is rewritten
        // from 1 on the returned objects.
        var paged = System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(System.Linq.Enumerable.OrderByDescending(allItemsCur, x => x.ActiveInvoiceDate), (pageIndex - 1) * pageSize), pageSize).Select((x, i) =>
        {
            x.RowNum = (pageIndex - 1) * pageSize + i + 1;
            return x;
        }).ToList();
        result.PagedItems = new SmartTableResult<CashFlowOrderDetailItem>
        {
            Items = paged,
            TotalRecord = totalCount,
            NumberOfPages = (int)Math.Ceiling((double)totalCount / pageSize)
        };

        return result;
    }
}
