/*
 * Turns order, expense, fuel-card and loan rows into two JSON dashboard results, each measured
 * over a window that ends at the current UTC time. The financial-health endpoint sums the last 30
 * days of rows into EBITDA, net income and operating cash flow, then derives four ratios from
 * them. The forecast endpoint averages the last four weeks of order inflows. It projects that
 * average across 13 coming weeks, subtracting the loan instalments due in each week and keeping a
 * running total. Both endpoints read data only through the repositories and service the
 * constructor stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Soldevel.BackEnd.Controllers.Base;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using AutoMapper;

namespace Soldevel.BackEnd.Controllers.Finance;

/// <summary>
/// 財務儀表板 Controller
/// 提供「一頁角色 × 兩種財務模型 × 五頻率」儀表板所需的聚合端點
/// 
/// 端點結構（依財報三表）：
/// 
/// 🚗 兩種財務模型：
/// - 按揭車：車輛貸款 + 還款計畫 + 費用明細
/// - 有資車：客戶對帳單 + CoD + 油卡 + 費用明細
/// 
/// 💰 財報三表：
/// 1. 資產負債表：現金、應收帳款、油卡資產 + 應付帳款、貸款負債、油卡負債
/// 2. 損益表：收入（運費、額外費用）- 費用（燃料、過路、維修保養、車貸利息）
/// 3. 現金流量表：營運（CoD、運費進帳）- 投資（車輛資本支出）- 融資（貸款）
/// 
/// 📊 五頻率切換：Daily / Weekly / Monthly / Quarterly / Yearly
/// 
/// 🔐 角色權限：
/// - Admin/Manager：看總公司指標
/// - Dispatcher：聚焦自己承辦的訂單
/// - Driver：看自己的薪資/次數
/// </summary>
[Route("api/[controller]")]
[ApiController]
[Authorize]
public partial class FinanceDashboardController : ControllerBase
{
    /// <summary>
    /// Set once by the constructor; the endpoints build their LINQ database queries from each
    /// repository's Query().
    /// </summary>
    private readonly IRepository<VehicleLoan> _loanRepository;
    private readonly IRepository<LoanRepaymentSchedule> _scheduleRepository;
    private readonly IRepository<FuelCardStatement> _fuelStatementRepository;
    private readonly IRepository<FuelCardTransaction> _fuelTransactionRepository;
    private readonly ICustomerReconciliationSlipService _reconciliationService;
    private readonly IRepository<OrderFin> _orderFinRepository;
    private readonly IRepository<Expense> _expenseRepository;
    private readonly IRepository<ExpenseCategory> _expenseCategoryRepository;

    public FinanceDashboardController(
        IRepository<VehicleLoan> loanRepository,
        IRepository<LoanRepaymentSchedule> scheduleRepository,
        IRepository<FuelCardStatement> fuelStatementRepository,
        IRepository<FuelCardTransaction> fuelTransactionRepository,
        ICustomerReconciliationSlipService reconciliationService,
        IRepository<OrderFin> orderFinRepository,
        IRepository<Expense> expenseRepository,
        IRepository<ExpenseCategory> expenseCategoryRepository)
    {
        _loanRepository = loanRepository;
        _scheduleRepository = scheduleRepository;
        _fuelStatementRepository = fuelStatementRepository;
        _fuelTransactionRepository = fuelTransactionRepository;
        _reconciliationService = reconciliationService;
        _orderFinRepository = orderFinRepository;
        _expenseRepository = expenseRepository;
        _expenseCategoryRepository = expenseCategoryRepository;
    }

    // ========================================
    // 兩種財務模型端點
    // ========================================

    /// <summary>
    /// 取得「財務健康總覽」指標（一頁角色 × 兩種財務模型）
    /// 包含：
    /// - 現金儲備緩衝（天）
    /// - 債務覆蓋倍數（Net Debt / EBITDA）
    /// - 利潤轉現金比率（Cash Flow from Ops / Net Income）
    /// - 平均應收帳款週轉天數（Average Collection Period）
    /// </summary>
    [HttpGet("FinancialHealthOverview")]
    [Authorize(Roles = "FinanceDashboard.FinancialHealthOverview")]
    public async Task<IActionResult> GetFinancialHealthOverview()
    {
        // The last 30 days of the rows the other endpoints read: fees and CoD of the orders made,
        // paid expenses (tolls, maintenance...), fuel card statements, loan instalments paid; the
        // debt is the active loans' outstanding principal. A ratio whose divisor is not positive is 0.
        var now = DateTimeOffset.UtcNow;
        // The window length matches the 30m divisor used for daily cash out below.
        var from = now.AddDays(-30);
        // Closed takes the source-side fee collection time, or the destination-side time when the
        // source time is null.
        var orders = await _orderFinRepository.Query().Where(x => x.CreatedTime >= from)
            .Select(x => new { x.TotalFee, x.CollectAmount, x.CreatedTime, Closed = x.SourceFeeCollectedTime ?? x.DestFeeCollectedTime })
            .ToListAsync();
        // Casting to decimal? lets SumAsync over no rows yield null, which ?? turns into 0.
        var expenses = await _expenseRepository.Query().Where(x => x.Status == Lada.Framework.Data.Enums.ExpenseStatus.Paid && x.PaymentsDate >= from)
            .SumAsync(x => (decimal?)x.Amount) ?? 0m;
        var fuel = await _fuelStatementRepository.Query().Where(x => x.StatementDate >= from)
            .Select(x => new { x.TotalCharges, x.PaidAmount }).ToListAsync();
        // Actual interest and paid amounts fall back to the scheduled figures when they were not
        // recorded.
        var instalments = await _scheduleRepository.Query()
            .Where(x => x.Status == Lada.Framework.Data.Enums.LoanPaymentStatus.Paid && x.ActualPaidDate >= from)
            .Select(x => new { Interest = x.ActualInterestAmount ?? x.InterestAmount, Paid = x.ActualPaidAmount ?? x.TotalAmount })
            .ToListAsync();
        // Debt here is the current principal balance summed over active loans, and 0 when there
        // are none.
        var netDebt = await _loanRepository.Query().Where(x => x.Status == Lada.Framework.Data.Enums.VehicleLoanStatus.Active)
            .SumAsync(x => (decimal?)x.CurrentPrincipalBalance) ?? 0m;

        var fuelPaid = fuel.Sum(x => x.PaidAmount);
        var instalmentsPaid = instalments.Sum(x => x.Paid);
        // Example: fees 100,000, expenses 20,000 and fuel charges 30,000 give EBITDA 50,000; with
        // 5,000 of interest, net income is 45,000.
        var ebitda = orders.Sum(x => x.TotalFee) - expenses - fuel.Sum(x => x.TotalCharges);
        var netIncome = ebitda - instalments.Sum(x => x.Interest);
        // Counts CoD collections plus fees as cash in, and uses fuel amounts actually paid rather
        // than charged.
        var operatingCashFlow = orders.Sum(x => x.CollectAmount + x.TotalFee) - expenses - fuelPaid;
        // Cash days: what the month's operating and loan cash flow left, over a day's cash out.
        var dailyCashOut = (expenses + fuelPaid + instalmentsPaid) / 30m;
        // Whole instalments, principal and interest, leave cash. Example: operating flow 80,000
        // with 20,000 instalments leaves 60,000. Daily out (20,000 + 25,000 + 20,000) / 30 ≈
        // 2,166.67, so the int cast truncates to 27 days.
        var cashLeft = operatingCashFlow - instalmentsPaid;
        // Only orders with both a creation time and a closing time count; each gap is measured in
        // fractional days.
        var closeDays = orders.Where(x => x.Closed.HasValue && x.CreatedTime.HasValue)
            .Select(x => (x.Closed!.Value - x.CreatedTime!.Value).TotalDays).ToList();
        // Every ratio drops to 0 when its divisor is not positive, which avoids division by zero
        // and negative-based results.
        var overview = new
        {
            cashReserveBufferDays = dailyCashOut > 0 && cashLeft > 0 ? (int)(cashLeft / dailyCashOut) : 0, // 缺口日 - 現金日
            debtCoverageMultiple = ebitda > 0 ? Math.Round((double)(netDebt / ebitda), 2) : 0.0,         // 淨負債 / EBITDA
            cashConversionRatio = netIncome > 0 ? Math.Round((double)(operatingCashFlow / netIncome), 2) : 0.0, // 營運現金流 / 淨利
            averageCollectionDays = closeDays.Count > 0 ? Math.Round(closeDays.Average(), 1) : 0.0        // avg_fee_close_days
        };
        return this.JsonContent(overview);
    }

    #region Cash-Flow Forecast

    /// <summary>
    /// 取得 13 週現金流預測（Rolling 13-week cash-out/cash-in）
    /// 包含：
    /// - 預測 CoD 回款金額（歷史 4 週平均）
    /// - 預測運費進帳（歷史 4 週平均）
    /// - 各週已排程的貸款還款
    /// - 累計淨現金流
    /// </summary>
    [HttpGet("CashFlowForecast")]
    [Authorize(Roles = "FinanceDashboard.CashFlowForecast")]
    public async Task<IActionResult> GetCashFlowForecast()
    {
        var now = DateTimeOffset.UtcNow;
        // 28 days gives four seven-day buckets of history.
        var fourWeeksAgo = now.AddDays(-28);

        // === 1. 歷史 4 週 CoD 與運費進帳 ===
        var history = await _orderFinRepository.Query()
            .Where(x => x.CreatedTime >= fourWeeksAgo)
            .Select(x => new { x.CollectAmount, x.TotalFee, x.CreatedTime })
            .ToListAsync();

        // Each key is the number of whole weeks since creation, so an order 10.5 days old falls in
        // week 1.
        var historyByWeek = history
            .Where(x => x.CreatedTime.HasValue)
            .GroupBy(x => (int)((now - x.CreatedTime!.Value).TotalDays / 7))
            .Select(g => new
            {
                Week = g.Key,
                CodInflow = g.Sum(x => x.CollectAmount),
                FeeInflow = g.Sum(x => x.TotalFee)
            })
            .ToList();

        // === 2. 週平均回款 ===
        var weeklyCodAverage = historyByWeek.Sum(w => w.CodInflow) / 4m;
        // Both averages divide the four-week total by a fixed 4, so a week with no orders counts
        // as zero inflow.
        var weeklyFeeAverage = historyByWeek.Sum(w => w.FeeInflow) / 4m;

        // === 3. 整合 13 週桶 ===
        var weeks = new List<object>();
        // Running sum carried across the loop, so each week reports its net plus every earlier
        // week's net.
        var cumulativeNetCashFlow = 0m;

        // Week 0 starts now; each window is [weekStart, weekEnd), so a due date on a boundary
        // belongs to the later week.
        for (var week = 0; week < 13; week++)
        {
            // Every iteration issues its own sum query over due dates, so the loop makes 13
            // database round trips; a week with no instalments sums to 0.
            var weekStart = now.AddDays(week * 7);
            var weekEnd = weekStart.AddDays(7);

            // 當週已排程的貸款還款
            var loanRepayment = await _scheduleRepository.Query()
                .Where(s => s.DueDate >= weekStart && s.DueDate < weekEnd)
                .SumAsync(s => (decimal?)s.TotalAmount) ?? 0m;

            // Example: CoD average 10,000 plus fee average 5,000 minus 8,000 of repayments gives
            // 7,000 for the week.
            var netCashFlow = weeklyCodAverage + weeklyFeeAverage - loanRepayment;
            cumulativeNetCashFlow += netCashFlow;

            weeks.Add(new
            {
                week,
                periodStart = weekStart,
                periodEnd = weekEnd,
                predictedCodInflow = weeklyCodAverage,
                predictedFeeInflow = weeklyFeeAverage,
                loanRepayment,
                netCashFlow,
                cumulativeNetCashFlow
            });
        }

        // The buckets are wrapped in an object under a weeks property instead of being returned as
        // a bare array.
        return this.JsonContent(new
        {
            weeks
        });
    }

    #endregion
}
