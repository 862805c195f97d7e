using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Shared
{
    /// <summary>
    /// All amounts are decimal and default to 0 when omitted. GoodsAttributes may be null.
    /// </summary>
    public class UpdateOrderFinModel
    {
        public int Id { get; set; }

        /// <summary>Số tiền cần thu</summary>
        public decimal CollectAmount { get; set; }

        /// <summary>Thu giùm — loại cước: ShopPay/RecipientPay/CashCollection/NoFee</summary>
        public OrderFinEnum.PayFeeType PayFeeType { get; set; }

        /// <summary>Chiết khấu áp dụng</summary>
        public decimal Discount { get; set; }

        /// <summary>Phụ phí lấy hàng</summary>
        public decimal PickupSubFee { get; set; }

        /// <summary>Phụ phí giao hàng</summary>
        public decimal DeliverySubFee { get; set; }

        /// <summary>Chi phí vận chuyển</summary>
        public decimal Fee { get; set; }

        /// <summary>Phí thu hộ</summary>
        public decimal CodFee { get; set; }

        /// <summary>Phí thuộc tính hàng hóa</summary>
        public decimal GoodsAttributeFee { get; set; }

        /// <summary>ID nhóm hàng chính</summary>
        public int? GoodsCategoryId { get; set; }

        /// <summary>Danh sách thuộc tính hàng hóa</summary>
        public List<SelectedGoodsAttributeModel>? GoodsAttributes { get; set; }

        /// <summary>Tổng cộng</summary>
        public decimal TotalFee { get; set; }

        /// <summary>Trả phí Gửi Hàng</summary>
        public decimal SourceFee { get; set; }

        /// <summary>Trả phí Phát Hàng</summary>
        public decimal DestFee { get; set; }

        /// <summary>ID người thực hiện cập nhật</summary>
        public int UpdatedBy { get; set; }
        /// <summary>
        /// Display name of the updater, paired with UpdatedBy.
        /// </summary>
        public string? UpdatedByUserName { get; set; }
    }
}
