using DataAnnotationsExtensions;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Orders
{
    public class OrderModel : BaseModel<int>
    {
        /// <summary>
        /// Min(1) rejects the int default of 0, so a request that omits the customer fails
        /// validation.
        /// </summary>
        [Min(minValue: 1, ErrorMessage = "Vui lòng chọn khách hàng")]
        /// <summary>FK → OrderCustomer.Id</summary>
        public int CustomerId { get; set; }
        /// <summary>Mã tham chiếu BookingId của resource NCC — vd: GRAB_600</summary>
        public string PartnerCode { get; set; } = "";
        /// <summary>
        /// All three addresses are nullable. IsReturnSameAsSource defaults to true.
        /// </summary>
        public OrderAddressModel? SourceAddress { get; set; }
        public OrderAddressModel? DestAddress { get; set; }
        public OrderAddressModel? ReturnAddress { get; set; }
        /// <summary>true = địa chỉ hoàn giống địa chỉ lấy hàng</summary>
        public bool IsReturnSameAsSource { get; set; } = true;
        /// <summary>Ghi chú đơn hàng</summary>
        public string Note { get; set; }
        /// <summary>Loại hàng hóa chính</summary>
        public int? GoodsCategoryId { get; set; }

        /// <summary>List of selected goods attributes (CSH, DHS, etc.)</summary>
        public List<SelectedGoodsAttributeModel> GoodsAttributes { get; set; }

        /// <summary>FK → Staff.Id — Sale phụ trách</summary>
        public int SaleId { get; set; }
        /// <summary>
        /// Packages, OrderFin and GoodsAttributes have no initializer. They stay null unless the
        /// request supplies them.
        /// </summary>
        public List<OrderPackageModel> Packages { get; set; }
        public OrderFinModel OrderFin { get; set; }

        /// <summary>
        /// Yêu cầu hoá đơn GTGT (VAT) cho đơn hàng này không?
        /// </summary>
        public bool IsVatRequired { get; set; }

        /// <summary>
        /// ID thông tin xuất hoá đơn VAT đã chọn (từ OrderVatInfo)
        /// </summary>
        public int? VatInfoId { get; set; }
    }
}
