using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    /// <summary>
    /// Financial part of an order. Money fields are decimal, and ChargeWeight is an integer in
    /// grams. Each cashier id is paired with a display name, and the ids default to 0 when unset.
    /// </summary>
    public class OrderFinModel
    {
        /// <summary>Trọng lượng tính cước (gram)</summary>
        public int ChargeWeight { get; set; }
        /// <summary>Số tiền thu hộ</summary>
        public decimal CollectAmount { get; set; }
        /// <summary>
        /// Identifies the COD cashier. It stays 0 when no cashier is set and is paired with
        /// CodCashierUsername.
        /// </summary>
        public int CodCashierId { get; set; }
        /// <summary>Tên nhân viên thu COD (tên hiển thị)</summary>
        public string CodCashierUsername { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a request that omits the field is treated as including the fee in
        /// COD.
        /// </summary>
        public bool CodIncludeFee { get; set; } = true;
        /// <summary>Phí thu hộ (COD fee)</summary>
        public decimal CodFee { get; set; }
        /// <summary>Thu giùm — loại cước: trả / thu hộ / trừ tiền Shop</summary>
        public OrderFinEnum.PayFeeType PayFeeType { get; set; }
        // Nhân viên thanh toán phí vận chuyển (tại bưu cục gốc) — khớp ThuNguonUserId
        public int SourceFeeCashierId { get; set; }
        /// <summary>Tên đại lý thanh toán phí gốc — khớp ThuNguonUserName; Format: [HCM - Tân Bình] Nguyễn Thị X³</summary>
        public string SourceFeeCashierUsername { get; set; } = "";
        /// <summary>Nhân viên thu phí đích — khớp ThuDichUserId</summary>
        public int DestFeeCashierId { get; set; }
        /// <summary>Tên đại lý thanh toán phí đích — khớp ThuDichUserName</summary>
        public string DestFeeCashierUsername { get; set; } = "";
        /// <summary>Phí bảo hiểm</summary>
        public decimal InsuranceFee { get; set; }
        /// <summary>Phụ phí lấy hàng</summary>
        public decimal PickupSubFee { get; set; }
        /// <summary>Phụ phí giao hàng</summary>
        public decimal DeliverySubFee { get; set; }
        /// <summary>Phí hoàn hàng</summary>
        public decimal ReturnFee { get; set; }
        /// <summary>Chiết khấu</summary>
        public decimal Discount { get; set; }
        /// <summary>Phí thuộc tính hàng hóa</summary>
        public decimal GoodsAttributeFee { get; set; }
        /// <summary>Phí vận chuyển</summary>
        public decimal Fee { get; set; }
        /// <summary>VAT phí vận chuyển</summary>
        public decimal VatFee { get; set; }
        /// <summary>Tổng phí</summary>
        public decimal TotalFee { get; set; }
        /// <summary>Đối soát thu hộ với NCC</summary>
        public decimal ReconciliationAmount { get; set; }
        /// <summary>Phí trả tại nơi gửi</summary>
        public decimal SourceFee { get; set; }
        /// <summary>
        /// Fee paid at the delivery side, the counterpart of SourceFee.
        /// </summary>
        public decimal DestFee { get; set; }
        /// <summary>ID hóa đơn VAT</summary>
        public int? VatInfoId { get; set; }
        /// <summary>
        /// Nhân viên chuyển phí (TransferFee — phí chuyển tiền liên đại lý)
        /// Admin xử lý thu khi chuyển phí
        /// </summary>
        public decimal TransferFee { get; set; }
        /// <summary>
        /// Nhân viên thu phí chuyển — khớp ChargeTransferUserId
        /// </summary>
        public int TransferFeeCashierId { get; set; }
        /// <summary>
        /// Tên nhân viên chuyển — khớp ChargeTransferUserName; Format: [HCM - Tân Bình] Nguyễn Thị X³
        /// </summary>
        public string TransferFeeCashierUsername { get; set; } = string.Empty;
        /// <summary>
        /// Trừ phí COD (DeductCodFee)
        /// Admin xử lý trừ COD
        /// </summary>
        public decimal DeductCodFee { get; set; }
        /// <summary>
        /// Nhân viên thu trừ COD
        /// </summary>
        public int DeductCodFeeCashierId { get; set; }
        /// <summary>
        /// Tên nhân viên trừ COD
        /// </summary>
        public string DeductCodFeeCashierUsername { get; set; } = string.Empty;
    }
}
