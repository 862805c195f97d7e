using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Orders
{
    // Item cho export đơn gốc (cả 3 vai sale/ops/admin đều dùng chung — slim DTO, bỏ chi phí/hoa hồng/discount)
    public class BasicOrderExportItem : BaseItem<int>
    {
        public int OrderId { get; set; }
        public string OrderCode { get; set; } = string.Empty;
        public string PartnerCode { get; set; } = string.Empty;

        // Sender (người gửi)
        public string SenderName { get; set; } = string.Empty;
        public string SenderAddress { get; set; } = string.Empty;
        public string SenderPhone { get; set; } = string.Empty;

        // Receiver (người nhận)
        public string ReceiverName { get; set; } = string.Empty;
        public string ReceiverAddress { get; set; } = string.Empty;
        public string ReceiverPhone { get; set; } = string.Empty;

        // Customer (khách hàng tạo đơn)
        public string CustomerName { get; set; } = string.Empty;

        // Sale (nhân viên phụ trách)
        public string SaleName { get; set; } = string.Empty;

        // Delivery performance
        public string OrderStatus { get; set; } = string.Empty;              // Trạng thái đơn (Approved, Delivered, ...)
        public string OrderPhysicalStatus { get; set; } = string.Empty;      // Trạng thái vật lý (Pending, PickedUp, ...)

        // Service info
        public int ChargeWeight { get; set; }                                // Trọng lượng tính cước (gram)
        /// <summary>
        /// Integer grams divided by decimal 1000, for example 1250 g gives 1.25 kg with no
        /// truncation.
        /// </summary>
        public decimal ChargeWeightKg { get => (decimal)ChargeWeight / 1000; } // Đổi sang kg
        public string PayFeeType { get; set; } = string.Empty;               // Người trả cước

        // Revenue info
        public decimal TotalFee { get; set; }                                // Tổng cước phí
        /// <summary>
        /// Formatting is done in the item so the export writes ready-made text.
        /// </summary>
        public string TotalFeeFormatted => CurrencyHelper.FormatCurrency(TotalFee);
        public decimal CollectAmount { get; set; }                           // Thu hộ (COD)
        public string CollectAmountFormatted => CurrencyHelper.FormatCurrency(CollectAmount);

        // Timestamps
        public DateTimeOffset? OrderCreatedTime { get; set; }
        /// <summary>
        /// Fixed dd/MM/yyyy HH:mm pattern in the value's own offset; an empty string stands for a
        /// missing time.
        /// </summary>
        public string OrderCreatedTimeFormatted => OrderCreatedTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
        public DateTimeOffset? PickupTime { get; set; }
        public string PickupTimeFormatted => PickupTime?.ToString("dd/MM/yyyy HH:mm") ?? "";
        public DateTimeOffset? DeliveryTime { get; set; }
        public string DeliveryTimeFormatted => DeliveryTime?.ToString("dd/MM/yyyy HH:mm") ?? "";

        // Package detail
        public int TotalPackages { get; set; }
        /// <summary>
        /// Taken from the package details, so it can differ from ChargeWeight, the weight used to
        /// charge.
        /// </summary>
        public int TotalWeight { get; set; }                                 // Tổng khối lượng (gram) từ PackageDetail
        /// <summary>
        /// Same gram-to-kg conversion as ChargeWeightKg, for example 3400 g gives 3.4 kg.
        /// </summary>
        public decimal TotalWeightKg => (decimal)TotalWeight / 1000;
        public string PackageContent { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }
}
