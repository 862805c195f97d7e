using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    public class OrderDetailFinModel
    {
        /// <summary>
        /// A read-only view of finance data. PayFeeTypeStr is computed from PayFeeType.
        /// </summary>
        public int Id { get; set; }

        /// <summary>Số tiền cần thu</summary>
        public decimal CollectAmount { get; set; }

        /// <summary>Thu giùm — loại cước: ShopPay/RecipientPay/CashCollection/NoFee</summary>
        public OrderFinEnum.PayFeeType PayFeeType { get; set; }

        /// <summary>Hiển thị tên loại thu giùm</summary>
        public string PayFeeTypeStr => PayFeeType.GetDescription();

        /// <summary>Chi phí vận chuyển</summary>
        public decimal Fee { get; set; }

        /// <summary>Chiết khấu áp dụng</summary>
        public decimal Discount { get; set; }

        /// <summary>Phí thu hộ</summary>
        public decimal CodFee { get; set; }

        /// <summary>Tổng cộng</summary>
        public decimal TotalFee { get; set; }

        /// <summary>Trả phí Gửi Hàng</summary>
        public decimal SourceFee { get; set; }

        /// <summary>Trả phí Phát Hàng</summary>
        public decimal DestFee { get; set; }

        /// <summary>Đối soát thu hộ</summary>
        public decimal ReconciliationAmount { get; set; }

        /// <summary>Phụ phí lấy hàng</summary>
        public decimal PickupSubFee { get; set; }

        /// <summary>Phụ phí giao hàng</summary>
        public decimal DeliverySubFee { get; set; }

        /// <summary>Phí thuộc tính hàng hóa</summary>
        public decimal GoodsAttributeFee { get; set; }

        /// <summary>Có bao gồm phí trong COD không</summary>
        public bool CodIncludeFee { get; set; } = true;
    }
}
