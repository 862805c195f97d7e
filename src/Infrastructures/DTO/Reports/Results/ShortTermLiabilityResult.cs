/*
 * Holds the result of a short-term liability report: summary totals for fuel card debt, loans
 * coming due and COD debt, plus detail lists for each. The COD-by-customer list is one page, with
 * the page number, size and totals carried beside it. Nothing here computes the totals; they are
 * set by whoever fills the result, and the item classes only add formatted display strings.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả báo cáo 7.5.3: Báo cáo nợ ngắn hạn của công ty
    /// </summary>
    public class ShortTermLiabilityResult
    {
        #region Summary Totals

        /// <summary>
        /// Set independently; not computed from the other totals in this class.
        /// </summary>
        public decimal GrandTotalLiability { get; set; }
        public decimal TotalFuelCardDebt { get; set; }
        public decimal TotalLoanDue30Days { get; set; }
        public decimal TotalLoanDue60Days { get; set; }
        public decimal TotalLoanDue90Days { get; set; }
        public decimal TotalLoanRemainingPrincipal { get; set; }
        public decimal TotalCodDebt { get; set; }
        public decimal TotalCodCollected { get; set; }
        public decimal TotalCodFeeDeducted { get; set; }

        #endregion

        #region Details

        /// <summary>
        /// Lists start as empty lists, so a result with no details still has non-null collections.
        /// </summary>
        public List<FuelCardDebtItem> FuelCardDebts { get; set; } = new();

        /// <summary>
        /// Upcoming loan payments (30/60/90 days).
        /// </summary>
        public List<LoanPaymentDueItem> UpcomingLoanPayments { get; set; } = new();

        /// <summary>
        /// COD debt by customer — paginated.
        /// </summary>
        public List<CodDebtByCustomerItem> CodDebtByCustomer { get; set; } = new();

        /// <summary>
        /// Paging defaults to page 1 with 15 rows; total pages and count stay 0 until filled.
        /// </summary>
        public int CodDebtPage { get; set; } = 1;
        public int CodDebtPageSize { get; set; } = 15;
        public int CodDebtTotalPages { get; set; }
        public int CodDebtTotalCount { get; set; }

        #endregion
    }

    public class FuelCardDebtItem
    {
        public int FuelCardId { get; set; }
        public string CardNumber { get; set; } = string.Empty;
        public string CardholderName { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public decimal CurrentDebt { get; set; }
        public string Status { get; set; } = string.Empty;

        /// <summary>
        /// Statement day (ngày chốt sao kê) — 1 to 31.
        /// </summary>
        public int? StatementDay { get; set; }

        /// <summary>
        /// Grace days for payment after statement.
        /// </summary>
        public int? PaymentGraceDays { get; set; }

        /// <summary>
        /// Next payment due date.
        /// </summary>
        public DateTimeOffset? NextPaymentDate { get; set; }
    }

    public class CodDebtByCustomerItem
    {
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalCollectAmount { get; set; }
        /// <summary>
        /// The "#,##0" format rounds to a whole number and uses the current culture's group
        /// separator, e.g. 1234567.6 gives 1,234,568 where the separator is a comma.
        /// </summary>
        public string TotalCollectAmountDisplay => TotalCollectAmount.ToString("#,##0");
        public decimal TotalFeeAmount { get; set; }
        public string TotalFeeAmountDisplay => TotalFeeAmount.ToString("#,##0");
        /// <summary>
        /// Stored as set, not derived from the collect and fee amounts here.
        /// </summary>
        public decimal NetDebt { get; set; }
        public string NetDebtDisplay => NetDebt.ToString("#,##0");
    }

    public class LoanPaymentDueItem
    {
        public int LoanId { get; set; }
        public int ScheduleId { get; set; }
        public string LoanName { get; set; } = string.Empty;
        public string BankName { get; set; } = string.Empty;
        public int InstallmentNumber { get; set; }
        public DateTimeOffset DueDate { get; set; }
        public decimal PrincipalAmount { get; set; }
        public decimal InterestAmount { get; set; }
        /// <summary>
        /// TotalAmount and DaysUntilDue are stored values; this class does not derive them from the
        /// principal, interest or DueDate.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public int DaysUntilDue { get; set; }
    }
}
