/*
 * Holds one order's line on a customer reconciliation slip: order and partner codes, copies of the
 * receiver and address, charge weight, shipping fee, applied COD and fee amounts, return-fee
 * offset, net amount, and delivery and collection dates.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Orders;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One order on a customer reconciliation slip.
/// </summary>
public class CustomerReconciliationSlipDetail : BaseEntityWithKey<int>
{
    public int CustomerReconciliationSlipId { get; set; }
    public CustomerReconciliationSlip CustomerReconciliationSlip { get; set; }
    public int OrderId { get; set; }
    public string OrderCode { get; set; }
    public string? PartnerCode { get; set; }
    public string? ReceiverName { get; set; }
    public string? ReceiverPhone { get; set; }
    public string? DeliveryAddress { get; set; }
    public decimal ChargeWeight { get; set; }
    public decimal ShippingFee { get; set; }
    /// <summary>
    /// The applied amounts, the offset and NetAmount are all stored values, and no relation between
    /// them is enforced here.
    /// </summary>
    public decimal AppliedCodAmount { get; set; }
    public decimal AppliedFeeAmount { get; set; }
    public decimal ReturnFeeDebtOffsetAmount { get; set; }
    public decimal NetAmount { get; set; }
    public DateTimeOffset? DeliveredDate { get; set; }
    public DateTimeOffset? CodCollectedDate { get; set; }
    public string? Note { get; set; }
    public Order Order { get; set; }
}
