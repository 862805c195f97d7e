/*
 * Holds one numbered instalment of a vehicle loan: the due date, planned principal, interest,
 * rate, total and remaining balance, the status, and the actual amounts, split and rate once paid.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One instalment of a vehicle loan.
/// </summary>
public class LoanRepaymentSchedule : BaseEntityWithKey<int>
{
    public int VehicleLoanId { get; set; }
    public VehicleLoan VehicleLoan { get; set; }
    public int PeriodNumber { get; set; }
    public DateTimeOffset DueDate { get; set; }
    public decimal PrincipalAmount { get; set; }
    public decimal InterestAmount { get; set; }
    public decimal InterestRate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal RemainingBalance { get; set; }
    public LoanPaymentStatus Status { get; set; }
    public DateTimeOffset? ActualPaidDate { get; set; }
    /// <summary>
    /// The Actual fields are nullable and sit beside the planned ones, so a paid instalment keeps
    /// both the plan and what was actually paid.
    /// </summary>
    public decimal? ActualPaidAmount { get; set; }
    public decimal? ActualPrincipalAmount { get; set; }
    public decimal? ActualInterestAmount { get; set; }
    public decimal? ActualInterestRate { get; set; }
    public string? Notes { get; set; }
}
