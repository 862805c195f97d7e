/*
 * Records one bill that pays a customer transfer fees: status, priority, order count, total,
 * transfer note, proof media, the linked wallet transaction, approval details and the orders it
 * covers.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Medias;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// A bill paying a customer the transfer fees of a set of orders.
/// </summary>
public class TransferPaymentBill : BaseEntityWithKey<int>
{
    public string Code { get; set; }
    public int CustomerId { get; set; }
    public TransferPaymentBillStatus Status { get; set; }
    public TransferPaymentBillPriority Priority { get; set; }
    public int OrderCount { get; set; }
    /// <summary>
    /// TotalAmount is stored and is not summed here from each order's TransferFeeAmount.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string? Note { get; set; }
    public string? TransferInfo { get; set; }
    public Guid? MediaId { get; set; }
    public Guid? TransactionId { get; set; }
    public Transaction Transaction { get; set; }
    public string? ApprovedByUsername { get; set; }
    public DateTimeOffset? ApprovedDate { get; set; }
    /// <summary>
    /// Orders has no initializer, so it is null on a new bill until assigned or loaded.
    /// </summary>
    public ICollection<TransferPaymentBillOrder> Orders { get; set; }
    public Customer Customer { get; set; }
    public int? ApprovedBy { get; set; }
    public Media Media { get; set; }
}
