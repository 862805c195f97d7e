/*
 * Describes one bank loan that finances trucks: contract and bank, loan amount, rate, term,
 * monthly payment day, start date, purchase price, down payment, running principal and paid
 * totals, status, and its rate periods, instalments, trucks, settlement and documents.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A bank loan that financed trucks, with its rate periods, instalments and settlement.
/// </summary>
public class VehicleLoan : BaseEntityWithKey<int>
{
    public string ContractNumber { get; set; }
    public string BankName { get; set; }
    public decimal LoanAmount { get; set; }
    public decimal InterestRate { get; set; }
    public int TermMonths { get; set; }
    public int MonthlyPaymentDay { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    /// <summary>
    /// CurrentPrincipalBalance, TotalPrincipalPaid and TotalInterestPaid are stored running
    /// figures, and nothing in this class updates them from the instalments.
    /// </summary>
    public decimal CurrentPrincipalBalance { get; set; }
    public decimal TotalPrincipalPaid { get; set; }
    public decimal TotalInterestPaid { get; set; }
    public VehicleLoanStatus Status { get; set; }
    public ICollection<LoanInterestPeriod> InterestPeriods { get; set; }
    public ICollection<LoanRepaymentSchedule> RepaymentSchedules { get; set; }
    public ICollection<VehicleLoanTruck> Trucks { get; set; }
    public LoanSettlement Settlement { get; set; }
    public decimal DownPayment { get; set; }
    public string? Notes { get; set; }
    public ICollection<VehicleLoanDocument> Documents { get; set; }
}
