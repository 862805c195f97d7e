/*
 * Flat per-order row for exporting a transfer payment bill, pairing each raw value with a display
 * form. Money fields go through CurrencyHelper, times are printed as day/month/year with a 24-hour
 * clock, and weights are scaled by 1000. Every formatted or scaled member is a getter computed on
 * each read, so changing a source value changes its display form at once and nothing is cached.
 * Status, stage and fee-type fields arrive here already as text, so no enum lookup happens.
 */
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

public class TransferPaymentBillExportOrderItem : BaseItem<int>
{
    public int OrderId { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    public string PartnerCode { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int SaleId { get; set; }
    public string SaleName { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string SenderAddress { get; set; } = string.Empty;
    public string SenderPhone { get; set; } = string.Empty;
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverAddress { get; set; } = string.Empty;
    public string ReceiverPhone { get; set; } = string.Empty;
    public int ChargeWeight { get; set; }
    /// <summary>
    /// This divides by 1000 in decimal, so a ChargeWeight of 2500 reads as 2.5 and 999 as 0.999. It
    /// uses the same scaling as TotalWeightKg.
    /// </summary>
    public decimal ChargeWeightKg => (decimal)ChargeWeight / 1000m;
    public decimal Fee { get; set; }
    /// <summary>
    /// This is recomputed from Fee on every read, so it always matches the current Fee value.
    /// </summary>
    public string FeeFormatted => CurrencyHelper.FormatCurrency(Fee);
    public decimal CodFee { get; set; }
    public string CodFeeFormatted => CurrencyHelper.FormatCurrency(CodFee);
    public decimal PickupSubFee { get; set; }
    public string PickupSubFeeFormatted => CurrencyHelper.FormatCurrency(PickupSubFee);
    public decimal DeliverySubFee { get; set; }
    public string DeliverySubFeeFormatted => CurrencyHelper.FormatCurrency(DeliverySubFee);
    public decimal Discount { get; set; }
    public string DiscountFormatted => CurrencyHelper.FormatCurrency(Discount);
    public decimal TotalFee { get; set; }
    public string TotalFeeFormatted => CurrencyHelper.FormatCurrency(TotalFee);
    public decimal CollectAmount { get; set; }
    public string CollectAmountFormatted => CurrencyHelper.FormatCurrency(CollectAmount);
    /// <summary>
    /// This plain flag has no derived or formatted counterpart. It is exported as the raw true or
    /// false value.
    /// </summary>
    public bool CodIncludeFee { get; set; }
    public decimal TransferFeeAmount { get; set; }
    public string TransferFeeAmountFormatted => CurrencyHelper.FormatCurrency(TransferFeeAmount);
    public decimal SourceFee { get; set; }
    public string SourceFeeFormatted => CurrencyHelper.FormatCurrency(SourceFee);
    public decimal DestFee { get; set; }
    public string DestFeeFormatted => CurrencyHelper.FormatCurrency(DestFee);
    public decimal ReconciliationAmount { get; set; }
    public string ReconciliationAmountFormatted => CurrencyHelper.FormatCurrency(ReconciliationAmount);
    public DateTimeOffset? OrderCreatedTime { get; set; }
    /// <summary>
    /// A null time gives an empty string rather than throwing. The format prints the offset's own
    /// clock time without converting it to local time, and the "/" separators follow the current
    /// culture's date separator.
    /// </summary>
    public string OrderCreatedTimeFormatted => OrderCreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
    public DateTimeOffset? PickupTime { get; set; }
    public string PickupTimeFormatted => PickupTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
    public DateTimeOffset? DeliveryTime { get; set; }
    public string DeliveryTimeFormatted => DeliveryTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
    public int TotalPackages { get; set; }
    public string OrderStatus { get; set; } = string.Empty;
    public string OrderPhysicalStatus { get; set; } = string.Empty;
    public int TotalWeight { get; set; }  // in grams
    /// <summary>
    /// Example: 1250 grams gives 1.25.
    /// </summary>
    public decimal TotalWeightKg => (decimal)TotalWeight / 1000m;
    public string PayFeeType { get; set; } = string.Empty;
    /// <summary>
    /// The stage and fee-type values are free text copied through unchanged.
    /// </summary>
    public string CodStage { get; set; } = string.Empty;
    public string TransferFeeStage { get; set; } = string.Empty;
    public string SourceFeeStage { get; set; } = string.Empty;
    public string DestFeeStage { get; set; } = string.Empty;
    public string PackageContent { get; set; } = string.Empty;
}
