/*
 * Models a vehicle loan: amounts, bank and contract, rate, term and monthly payment day, with the
 * trucks it finances and interest periods by month range. A separate request records one
 * installment payment with the actual principal, interest and total paid and the date.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class VehicleLoanModel
{
    public int Id { get; set; }
    public decimal LoanAmount { get; set; }
    public decimal TotalPurchasePrice { get; set; }
    public decimal DownPayment { get; set; }
    public string BankName { get; set; } = string.Empty;
    public string ContractNumber { get; set; } = string.Empty;
    public decimal InterestRate { get; set; }
    public int TermMonths { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public int MonthlyPaymentDay { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
    public List<VehicleLoanTruckModel> Trucks { get; set; } = [];
    public List<LoanInterestPeriodModel> InterestPeriods { get; set; } = [];
}

public class LoanInterestPeriodModel
{
    public int Id { get; set; }
    /// <summary>
    /// FromMonth and ToMonth bound the loan months to which this AnnualInterestRate applies,
    /// alongside the loan-level InterestRate.
    /// </summary>
    public int FromMonth { get; set; }
    public int ToMonth { get; set; }
    public decimal AnnualInterestRate { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public class VehicleLoanTruckModel
{
    public int Id { get; set; }
    public int TruckId { get; set; }
    public decimal PurchasePrice { get; set; }
    /// <summary>
    /// LicensePlate, Brand and Model are nullable display fields next to TruckId.
    /// </summary>
    public string? LicensePlate { get; set; }
    public string? Brand { get; set; }
    public string? Model { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public class PayLoanInstallmentModel
{
    public int Id { get; set; }
    public decimal ActualPrincipalAmount { get; set; }
    public decimal ActualInterestAmount { get; set; }
    /// <summary>
    /// ActualPaidAmount is a field of its own, not computed here from the principal and interest
    /// amounts.
    /// </summary>
    public decimal ActualPaidAmount { get; set; }
    public DateTimeOffset ActualPaidDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
