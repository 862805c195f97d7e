using System;
namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Kết quả trả về từ stored procedure GetBankTransferOrderDetails
    /// </summary>
    public class BankTransferOrderDetailResult
    {
        /// <summary>
        /// Mã kiện hàng
        /// </summary>
        public string OrderCode { get; set; }

        /// <summary>
        /// Mã đối tác
        /// </summary>
        public string PartnerCode { get; set; }

        /// <summary>
        /// Tên sale
        /// </summary>
        public string SaleName { get; set; }

        /// <summary>
        /// Số điện thoại sale
        /// </summary>
        public string SalePhoneNumber { get; set; }

        /// <summary>
        /// Tên khách hàng
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Số điện thoại khách hàng
        /// </summary>
        public string CustomerPhoneNumber { get; set; }

        /// <summary>
        /// Phí chuyển khoản
        /// </summary>
        public decimal TransferFee { get; set; }

        /// <summary>
        /// Tổng phí
        /// </summary>
        public decimal TotalFee { get; set; }

        /// <summary>
        /// Giai đoạn chuyển khoản
        /// </summary>
        public int TransferFeeStage { get; set; }

        /// <summary>
        /// Trạng thái đơn hàng
        /// </summary>
        public int OrderStatus { get; set; }

        /// <summary>
        /// Trạng thái vật lý đơn hàng
        /// </summary>
        public int OrderPhysicalStatus { get; set; }

        /// <summary>
        /// Ngày tạo đơn hàng
        /// </summary>
        public DateTimeOffset? OrderDate { get; set; }

        /// <summary>
        /// Ngày giao hàng
        /// </summary>
        public DateTimeOffset? DeliveryDate { get; set; }

        /// <summary>
        /// Tên người gửi
        /// </summary>
        public string SenderName { get; set; }

        /// <summary>
        /// SĐT người gửi
        /// </summary>
        public string SenderPhone { get; set; }

        /// <summary>
        /// Tên người nhận
        /// </summary>
        public string ReceiverName { get; set; }

        /// <summary>
        /// SĐT người nhận
        /// </summary>
        public string ReceiverPhone { get; set; }

        /// <summary>
        /// Ghi chú
        /// </summary>
        public string Note { get; set; }
    }
}
