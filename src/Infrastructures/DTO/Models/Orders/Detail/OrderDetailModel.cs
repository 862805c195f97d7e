using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    /// <summary>
    /// Model dùng để hiển thị đầy đủ chi tiết 1 đơn hàng ở trang kế toán.
    /// Tập trung các thông tin General, Addresses, Packages, Finance và Tracks thay vì lazy load.
    /// Bao hàm đầy đủ các bill chứng từ (medias) và trường thông tin bổ sung (attributes).
    /// </summary>
    public class OrderDetailModel : BaseModel<int>
    {
        /// <summary>
        /// Every collection and sub-model is created up front, so a partially filled view never has
        /// null members.
        /// </summary>
        public OrderDetailModel()
        {
            // The required members must be set in the initializer. They start as empty strings.
            General = new OrderDetailGeneralModel
            {
                Code = string.Empty,
                StatusContent = string.Empty,
                RouteName = string.Empty,
                CustomerName = string.Empty,
                CustomerUserName = string.Empty,
                PicUserName = string.Empty,
            };

            Addresses = new List<OrderDetailAddressModel>();
            Packages = new List<OrderDetailPackageModel>();
            Tracks = new List<OrderDetailTrackModel>();
            Finance = new OrderDetailFinModel();

            // Initialize new fields
            MediaItems = new List<MediaItem>();
            GoodsAttributes = new List<OrderGoodsAttributeItem>();
        }

        public OrderDetailGeneralModel General { get; set; }
        /// <summary>
        /// Because of `required`, object initializers must still assign Finance and MediaItems,
        /// even though the constructor sets them.
        /// </summary>
        public required OrderDetailFinModel Finance { get; set; }
        public List<OrderDetailAddressModel> Addresses { get; set; }
        public List<OrderDetailPackageModel> Packages { get; set; }
        public List<OrderDetailTrackModel> Tracks { get; set; }

        /// <summary>Danh sách hình ảnh đính kèm: Phiếu gửi, Giao nhận, Quyết toán, POD...</summary>
        public required List<MediaItem> MediaItems { get; set; }

        /// <summary>ID loại hàng hóa chính</summary>
        public int? GoodsCategoryId { get; set; }

        /// <summary>Danh sách thuộc tính hàng hóa (CSH, DHS...)</summary>
        public List<OrderGoodsAttributeItem> GoodsAttributes { get; set; }

        /// <summary>Trạng thái cho phép sửa đơn</summary>
        public bool Editable { get; set; }
    }
}
