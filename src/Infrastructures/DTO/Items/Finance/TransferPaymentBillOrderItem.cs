/*
 * One order line inside a transfer payment bill, tied to the bill by TransferPaymentBillId and to
 * the order by OrderId. Order status and physical status are held as enums, and their text forms
 * are computed on each read through EnumHelper.GetDescription.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

public class TransferPaymentBillOrderItem : BaseItem<int>
{
    public int TransferPaymentBillId { get; set; }
    public int OrderId { get; set; }
    public string OrderCode { get; set; } = string.Empty;
    public decimal TransferFeeAmount { get; set; }
    public string TransferFeeAmountFormatted => CurrencyHelper.FormatCurrency(TransferFeeAmount);
    /// <summary>
    /// This field is non-nullable here, unlike the nullable creation time in the export row, so a
    /// missing value shows up as default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset OrderCreatedTime { get; set; }

    public OrderStatus Status { get; set; }
    public OrderPhysicalStatus PhysicalStatus { get; set; }
    /// <summary>
    /// The label is derived from the enum rather than stored, so it follows Status automatically.
    /// </summary>
    public string StatusStr => EnumHelper.GetDescription(Status);
    public string PhysicalStatusStr => EnumHelper.GetDescription(PhysicalStatus);

    public string Note { get; set; } = string.Empty;
    public string SenderName { get; set; } = string.Empty;
    public string SenderAddress { get; set; } = string.Empty;
    public string SenderPhone { get; set; } = string.Empty;
    public string ReceiverName { get; set; } = string.Empty;
    public string ReceiverAddress { get; set; } = string.Empty;
    public string ReceiverPhone { get; set; } = string.Empty;
    public string ProductInfo { get; set; } = string.Empty;
}
