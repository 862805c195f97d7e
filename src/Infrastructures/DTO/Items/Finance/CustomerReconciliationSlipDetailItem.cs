/*
 * Describes one order line on a customer reconciliation slip: the order's codes, its order and
 * physical statuses each with a CSS class for display, sender and receiver contact data, money
 * amounts, dates, weight, shipping fee and a franchise exclusion flag. The key comes from
 * BaseItem<int>, and every string except FranchiseNote starts as an empty string, so readers need
 * no null checks on them.
 */
using Lada.Framework.DTO;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance
{
    public class CustomerReconciliationSlipDetailItem : BaseItem<int>
    {
        /// <summary>
        /// Holds the parent slip's id, which uses the same int key type as
        /// CustomerReconciliationSlipItem.
        /// </summary>
        public int CustomerReconciliationSlipId { get; set; }
        public int OrderId { get; set; }
        public string OrderCode { get; set; } = string.Empty;
        public string PartnerCode { get; set; } = string.Empty;
        public string CustomerCode { get; set; } = string.Empty;
        public string OrderStatus { get; set; } = string.Empty;
        public string OrderStatusCssClass { get; set; } = string.Empty;
        public string PhysicalStatus { get; set; } = string.Empty;
        public string PhysicalStatusCssClass { get; set; } = string.Empty;
        public string SenderAddress { get; set; } = string.Empty;
        public string SenderName { get; set; } = string.Empty;
        public string SenderPhone { get; set; } = string.Empty;
        public string DeliveryAddress { get; set; } = string.Empty;
        public string ReceiverName { get; set; } = string.Empty;
        public string ReceiverPhone { get; set; } = string.Empty;
        /// <summary>
        /// These amounts are stored values and nothing here derives NetAmount from the COD and fee
        /// amounts, so the code that fills the item must keep them in step.
        /// </summary>
        public decimal AppliedCodAmount { get; set; }
        public decimal AppliedFeeAmount { get; set; }
        public decimal NetAmount { get; set; }
        public decimal ReturnFeeDebtOffsetAmount { get; set; }
        public DateTimeOffset? DeliveredDate { get; set; }
        public DateTimeOffset? CodCollectedDate { get; set; }
        public decimal ChargeWeight { get; set; }
        public decimal ShippingFee { get; set; }
        public string Note { get; set; } = string.Empty;
        public string ProductInfo { get; set; } = string.Empty;
        public bool FranchiseExcluded { get; set; }
        public string? FranchiseNote { get; set; }
    }
}
