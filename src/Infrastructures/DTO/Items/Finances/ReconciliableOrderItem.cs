/*
 * Carries one order offered for COD reconciliation, with amounts, receiver details and dates; the
 * two status labels and the reconcile flag are computed on each read from CodStage and
 * OrderStatus.
 */
using System;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class ReconciliableOrderItem : BaseItem<int>
{
    public string Code { get; set; } = string.Empty;
    public string PartnerCode { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public decimal CodAmount { get; set; }
    public decimal ServiceFee { get; set; }
    public decimal ReconciliationAmount { get; set; }
    /// <summary>
    /// Just echoes ReconciliationAmount; it is not CodAmount minus ServiceFee worked out here, so
    /// setting ReconciliationAmount changes both values.
    /// </summary>
    public decimal NetAmount => ReconciliationAmount;
    public OrderCodStage CodStage { get; set; }
    public string CodStageStr => CodStage.GetDescription();
    public OrderStatus OrderStatus { get; set; }
    public string OrderStatusStr => OrderStatus.GetDescription();
    public string DeliveryAddress { get; set; } = string.Empty;
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverPhone { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public DateTimeOffset? DeliveredDate { get; set; }
    public DateTimeOffset? CodCollectedDate { get; set; }
    public decimal ChargeWeight { get; set; }
    public decimal ShippingFee { get; set; }
    public bool IsSelected { get; set; }
    /// <summary>
    /// True only at the Collected stage; for example an order at any other CodStage reports false
    /// even when IsSelected is true.
    /// </summary>
    public bool CanReconcile => CodStage == OrderCodStage.Collected;
}
