/*
 * Links one order to a wallet transaction, with the COD, source-fee and destination-fee amounts
 * that the transaction carries for it.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Orders;

namespace Lada.Framework.Data.Domains.Finance.Wallets;

/// <summary>
/// An order whose money a wallet transaction carries.
/// </summary>
public class TransactionOrder : BaseEntityWithKey<int>
{
    public Guid TransactionId { get; set; }
    public Transaction Transaction { get; set; }
    public int OrderId { get; set; }
    public decimal CodAmount { get; set; }
    public decimal SourceFeeAmount { get; set; }
    public decimal DestFeeAmount { get; set; }
    public Order Order { get; set; }
}
