/*
 * Models the settlement of a vehicle loan: a settlement record holding a list of fees, each with a
 * payment method and optional bank details, plus a separate request that marks one fee as paid by
 * its FeeId.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class LoanSettlementModel
{
    public int Id { get; set; }
    public int VehicleLoanId { get; set; }
    public DateTimeOffset SettlementDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public List<LoanSettlementFeeModel> Fees { get; set; } = [];
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class LoanSettlementFeeModel
{
    public int Id { get; set; }
    public string FeeName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public SettlementPaymentMethod PaymentMethod { get; set; }
    /// <summary>
    /// These bank fields are nullable, unlike the other strings here; nothing in this class
    /// requires them for any payment method.
    /// </summary>
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    public string? BankName { get; set; }
    public string Notes { get; set; } = string.Empty;
}

public class PaySettlementFeeModel
{
    public int FeeId { get; set; }
    public DateTimeOffset PaidDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
