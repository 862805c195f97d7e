/*
 * Carries one order line inside a COD reconciliation, linking it to its order and holding its COD,
 * fee and net amounts plus order details copied in for display.
 */
using System;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Chi tiết đơn hàng trong đối soát COD
/// </summary>
public class ReconciliationOrderItem : BaseItem<int>
{
    /// <summary>
    /// Ties the line to its parent reconciliation.
    /// </summary>
    public int ReconciliationId { get; set; }
    public int OrderId { get; set; }
    public decimal CodAmount { get; set; }
    public decimal FeeAmount { get; set; }
    /// <summary>
    /// Stored, not computed from CodAmount and FeeAmount in this class, so a mismatch passes
    /// through unchanged.
    /// </summary>
    public decimal NetAmount { get; set; }

    /// <summary>
    /// Thông tin đơn hàng (denormalized)
    /// </summary>
    public string OrderCode { get; set; } = string.Empty;
    public string PartnerCode { get; set; } = string.Empty;
    public string DeliveryAddress { get; set; } = string.Empty;
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverPhone { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public DateTimeOffset? DeliveredDate { get; set; }
    public DateTimeOffset? CodCollectedDate { get; set; }
    public decimal ChargeWeight { get; set; }
    public decimal ShippingFee { get; set; }
}
