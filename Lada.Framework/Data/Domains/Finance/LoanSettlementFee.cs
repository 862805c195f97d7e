/*
 * Holds one named fee of a loan settlement, with its amount, payment method and status, optional
 * bank details for the payee, and the id of the linked expense.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A fee paid at a loan settlement; paying it raises an expense.
/// </summary>
public class LoanSettlementFee : BaseEntityWithKey<int>
{
    public int LoanSettlementId { get; set; }
    public LoanSettlement LoanSettlement { get; set; }
    public string FeeName { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public SettlementPaymentMethod PaymentMethod { get; set; }
    public SettlementFeePaymentStatus PaymentStatus { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    /// <summary>
    /// ExpenseId stays null until an expense is linked.
    /// </summary>
    public Guid? ExpenseId { get; set; }
    public string? Notes { get; set; }
}
