/*
 * Holds one customer reconciliation over a date range: type and status, order count, COD, fee and
 * net totals, payee bank details, an optional VAT record, approval and transfer details, the
 * linked wallet transaction and the reconciled orders.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A reconciliation of a customer's orders over a period.
/// </summary>
public class Reconciliation : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public int CustomerId { get; set; }
    public ReconciliationType Type { get; set; }
    public ReconciliationStatus Status { get; set; }
    public DateTimeOffset FromDate { get; set; }
    public DateTimeOffset ToDate { get; set; }
    public int OrderCount { get; set; }
    public decimal TotalCodAmount { get; set; }
    public decimal TotalFeeAmount { get; set; }
    /// <summary>
    /// NetAmount is stored beside TotalCodAmount and TotalFeeAmount, and nothing in this class
    /// computes it from them or from the orders.
    /// </summary>
    public decimal NetAmount { get; set; }
    public string? Note { get; set; }
    public string? BankCode { get; set; }
    public string? BankName { get; set; }
    public string? BankAccountNumber { get; set; }
    public string? BankAccountHolderName { get; set; }
    public string? BankBranchName { get; set; }
    public string? BankBranchAddress { get; set; }
    public int? VatInfoId { get; set; }
    public int? ApprovedBy { get; set; }
    public string? ApprovedByUsername { get; set; }
    public DateTimeOffset? TransferDate { get; set; }
    public string? TransferInfo { get; set; }
    public string? TransferredByUsername { get; set; }
    /// <summary>
    /// TransactionId refers to a wallet Transaction from Finance.Wallets, which is reached through
    /// the Transaction navigation.
    /// </summary>
    public Guid? TransactionId { get; set; }
    public ICollection<ReconciliationOrder> Orders { get; set; }
    public int? TransferredBy { get; set; }
    public Customer Customer { get; set; }
    public VatInfo? VatInfo { get; set; }
    public Transaction Transaction { get; set; }
}
