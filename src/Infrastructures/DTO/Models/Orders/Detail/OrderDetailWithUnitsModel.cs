using Soldevel.BackEnd.Infrastructures.DTO.Items.Medias;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Lada.Framework.DTO;
using Newtonsoft.Json;
using System.ComponentModel;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.Detail
{
    public class OrderDetailWithUnitsModel : BaseModel<int>
    {
        /// <summary>
        /// Every group is pre-created so a mapper can fill parts of the detail without first
        /// checking for null.
        /// </summary>
        public OrderDetailWithUnitsModel()
        {
            // General is built with empty strings because its required members must be set by any
            // object initializer.
            General = new OrderDetailGeneralModel { Code = string.Empty, StatusContent = string.Empty, RouteName = string.Empty, CustomerName = string.Empty, CustomerUserName = string.Empty, PicUserName = string.Empty };
            Addresses = new List<OrderDetailAddressModel>();
            Packages = new List<OrderPackageResponseItem>();
            Tracks = new List<OrderDetailTrackModel>();
            Finance = new OrderDetailFinModel();
            MediaItems = new List<MediaItem>();
            UnitInfo = new UnitInformation();
            GoodsAttributes = new List<OrderGoodsAttributeItem>();
        }

        // Group model
        public OrderDetailGeneralModel General { get; set; }     // Model chung OrderDetailGeneralModel
        /// <summary>
        /// required forces callers using an initializer to pass Finance again, even though the
        /// constructor already created one.
        /// </summary>
        public required OrderDetailFinModel Finance { get; set; }      // Model tài chính
        public List<OrderDetailAddressModel>? Addresses { get; set; }    // Model tài địa chỉ
        public List<OrderPackageResponseItem>? Packages { get; set; }     // Danh sách các kiện
        public List<OrderDetailTrackModel>? Tracks { get; set; }       // Lịch sử trạng thái
        /// <summary>
        /// Like Finance, required here means an initializer must supply the list even though the
        /// constructor fills it.
        /// </summary>
        public required List<MediaItem> MediaItems { get; set; }   // Danh sách các media (thư mục media)
        public UnitInformation? UnitInfo { get; set; }

        public int? GoodsCategoryId { get; set; }                 // Category ID của hàng hóa

        public List<OrderGoodsAttributeItem>? GoodsAttributes { get; set; } // Các thuộc tính của category Hàng hóa
        /// <summary>
        /// Set by the server per order; the model itself does not enforce it on later updates.
        /// </summary>
        public bool Editable { get; set; }
    }
}
