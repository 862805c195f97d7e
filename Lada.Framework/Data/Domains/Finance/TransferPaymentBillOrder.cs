/*
 * Links one order to a transfer payment bill, with a copy of the order code and the transfer fee
 * that the bill pays for it.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Orders;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One order of a transfer payment bill.
/// </summary>
public class TransferPaymentBillOrder : BaseEntityWithKey<int>
{
    public int TransferPaymentBillId { get; set; }
    public TransferPaymentBill TransferPaymentBill { get; set; }
    public int OrderId { get; set; }
    public string OrderCode { get; set; }
    public decimal TransferFeeAmount { get; set; }
    public Order Order { get; set; }
}
