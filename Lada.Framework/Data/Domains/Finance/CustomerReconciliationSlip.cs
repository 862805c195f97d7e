/*
 * Holds one reconciliation slip for a customer: its type and status, order count, COD, fee and
 * return-fee offset totals, final amount, a copy of the payee's bank details, proof of transfer,
 * and approval and completion stamps. Details lists the orders behind the totals, and Logs holds
 * the related CustomerReconciliationLog entries.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A customer's reconciliation slip: the COD and fees of a set of orders netted into one payout or collection.
/// </summary>
public class CustomerReconciliationSlip : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public int CustomerId { get; set; }
    public CustomerReconciliationSlipType Type { get; set; }
    public CustomerReconciliationSlipStatus Status { get; set; }
    public int OrderCount { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalFeeAmount { get; set; }
    /// <summary>
    /// Each detail carries its own COD, fee and ReturnFeeDebtOffsetAmount values; nothing in this
    /// class sums the details into these totals or into FinalAmount.
    /// </summary>
    public decimal ReturnFeeDebtOffsetAmount { get; set; }
    public decimal FinalAmount { get; set; }
    /// <summary>The customer's bank account the slip pays to; its details are copied into the Bank* fields.</summary>
    public int? CustomerBankAccountId { get; set; }
    /// <summary>
    /// Because they are copies, these fields keep the payee details as they stood when copied,
    /// independent of later edits to the linked account.
    /// </summary>
    public string? BankCode { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    public string? BankBranchName { get; set; }
    public string? BankBranchAddress { get; set; }
    public string? InternalNote { get; set; }
    public string? ProofImageUrl { get; set; }
    public Guid? MediaId { get; set; }
    public Media? Media { get; set; }
    public Guid? TransactionId { get; set; }
    public int? TaxInvoiceId { get; set; }
    public TaxInvoice TaxInvoice { get; set; }
    public DateTimeOffset? CompletedTime { get; set; }
    /// <summary>
    /// Details and Logs have no initializer, so they are null on a new slip until assigned or
    /// loaded.
    /// </summary>
    public ICollection<CustomerReconciliationSlipDetail> Details { get; set; }
    public int? ApprovedBy { get; set; }
    public string? ApprovedByUsername { get; set; }
    public DateTimeOffset? ApprovedTime { get; set; }
    public int? CompletedBy { get; set; }
    public string? CompletedByUsername { get; set; }
    public string? PaymentMethod { get; set; }
    public string? TransactionCode { get; set; }
    public Customer Customer { get; set; }
    public ICollection<CustomerReconciliationLog> Logs { get; set; }
}
