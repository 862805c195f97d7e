/*
 * Shapes a financial health snapshot for one period: profitability, leverage and liquidity,
 * receivables aging, a 30-day cash outlook, working capital and an overall score with alerts.
 * Every member is a plain settable property with no logic. Margins, ratios, aging buckets, the
 * score and the alerts are therefore all filled in by whatever builds the object.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    public class FinancialHealthOverviewResult
    {
        // ── Khả năng sinh lời ──
        public decimal TotalRevenue { get; set; }
        public decimal TotalVariableCost { get; set; }
        public decimal TotalFixedCost { get; set; }
        public decimal InterestExpense { get; set; }
        public decimal GrossProfit { get; set; }
        /// <summary>
        /// Percentages are double while money amounts are decimal, so any arithmetic that mixes
        /// them needs an explicit conversion.
        /// </summary>
        public double GrossMarginPercent { get; set; }
        public decimal Ebitda { get; set; }
        public double EbitdaMarginPercent { get; set; }
        public decimal NetProfit { get; set; }
        public double NetMarginPercent { get; set; }
        public int TotalOrders { get; set; }
        public decimal RevenuePerOrder { get; set; }
        public decimal CostPerOrder { get; set; }

        // ── Đòn bẩy & Thanh khoản ──
        public double Dso { get; set; }
        public int DsoSlipCount { get; set; }
        public double Dpo { get; set; }
        public double FloatPeriod { get; set; }
        public double CashConversionCycle { get; set; }
        public double Dscr { get; set; }
        public string DscrStatus { get; set; } = string.Empty; // "Xuất sắc" | "An toàn" | "Báo động đỏ"
        public decimal TotalShortTermDebt { get; set; }
        public decimal FuelCardDebt { get; set; }
        public decimal LoanPaymentsDue30Days { get; set; }
        public decimal CodDebt { get; set; }
        public int OverduePayments { get; set; }

        // ── Công nợ AR ──
        public decimal TotalArOutstanding { get; set; }
        public int ArCustomerCount { get; set; }
        public decimal ArOverdue30Days { get; set; }
        /// <summary>
        /// Starts as an empty breakdown, so callers can read the aging buckets without a null check
        /// even when none were set.
        /// </summary>
        public ArAgingBreakdown ArAging { get; set; } = new ArAgingBreakdown();

        // ── Cash Flow Runway 30 ngày ──
        public decimal CashInflow30Days { get; set; }
        public decimal CashOutflow30Days { get; set; }
        public decimal NetCashFlow30Days { get; set; }

        // ── Vốn lưu động ──
        public decimal WorkingCapital { get; set; }

        // ── Tổng hợp ──
        public int HealthScore { get; set; }
        /// <summary>
        /// Defaults to Healthy, and HealthScore defaults to zero, so an object left unfilled still
        /// reports a healthy status.
        /// </summary>
        public string OverallHealthStatus { get; set; } = "Healthy";
        /// <summary>
        /// Starts empty rather than null. Each alert's Code, Severity and Category are free strings
        /// with no set of allowed values enforced here.
        /// </summary>
        public List<HealthAlertItem> Alerts { get; set; } = new();

        // ── Chu kỳ ──
        public DateTimeOffset PeriodStart { get; set; }
        public DateTimeOffset PeriodEnd { get; set; }
    }

    public class ArAgingBreakdown
    {
        public decimal Current { get; set; }
        public decimal Days1_15 { get; set; }
        public decimal Days16_30 { get; set; }
        public decimal Days31_60 { get; set; }
        public decimal Over60 { get; set; }
    }

    public class HealthAlertItem
    {
        public string Code { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty; // "critical" | "warning" | "info"
        public string Message { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
    }
}
