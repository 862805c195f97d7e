namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Kết quả trả về từ stored procedure GetBankTransferSummaryBySale
    /// Hiển thị tổng hợp chuyển khoản theo từng sale
    /// </summary>
    public class BankTransferSummaryBySaleResult
    {
        /// <summary>
        /// Id của sale (SaleId từ Order)
        /// </summary>
        public int SaleId { get; set; }

        /// <summary>
        /// Tên sale
        /// </summary>
        public string SaleName { get; set; } = string.Empty;

        /// <summary>
        /// Số điện thoại sale
        /// </summary>
        public string SalePhoneNumber { get; set; } = string.Empty;

        /// <summary>
        /// Tổng số đơn hàng
        /// </summary>
        public int TotalOrders { get; set; }

        /// <summary>
        /// Tổng tiền đơn hàng (SumTotalFee)
        /// </summary>
        public decimal SumTotalFee { get; set; }

        /// <summary>
        /// Tổng phí chuyển khoản
        /// </summary>
        public decimal TotalTransferFee { get; set; }

        /// <summary>
        /// Số tiền chưa thu (TransferFee của các đơn chưa thu)
        /// </summary>
        public decimal NotCollectAmount { get; set; }

        /// <summary>
        /// Số kiện chưa thu tiền
        /// </summary>
        public int NotCollectedCount { get; set; }

        /// <summary>
        /// Số tiền đã tạo bill (TransferFee của các đơn đã có allowance)
        /// </summary>
        public decimal CreatedBillAmount { get; set; }

        /// <summary>
        /// Số lượng bill đã tạo
        /// </summary>
        public int CountCreatedBill { get; set; }

        /// <summary>
        /// Tổng số tiền đã thu (không tính các đơn hoàn hảo làm hàng)
        /// </summary>
        public decimal TotalCollected { get; set; }

        /// <summary>
        /// Số lượng kiện đã thu (không tính các đơn hoàn hảo làm hàng)
        /// </summary>
        public int CountCollected { get; set; }
    }
}
