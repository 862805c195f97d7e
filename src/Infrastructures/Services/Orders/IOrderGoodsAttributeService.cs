using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.Orders
{
    /// <summary>
    /// Goods attributes chosen per order or package, which drive pricing and COD.
    /// </summary>
    public interface IOrderGoodsAttributeService
    {
        /// <summary>
        /// Thực thi định tuyến A2 (tách từ OrderGoodsAttributeService): định giá hàng hóa đơn — hệ số
        /// chuẩn trên cân + bán kính theo kích thước — chạy MỘT LẦN trên nội dung của kiện nặng nhất, rồi
        /// gán đồng nhất cho mọi kiện (cấu trúc cước luỹ tiến). Đọc mức phụ thu vùng dịch vụ (SCGH) từ
        /// kết quả định giá đó; tra cách ghi khối lượng. Trả về kết quả định giá; caller quyết định có
        /// ném lỗi hay không.
        /// </summary>
        Task<Lada.Framework.Infrastructures.Services.GoodsCategoryPricingResult> SaveForOrderAsync(int orderId, int? categoryId, List<SelectedGoodsAttributeModel> selected, int updatedBy, string updatedByUserName, bool removeExisting = false);

        /// <summary>
        /// Batch save for multi-package (multi-unit) orders. Each package has its own attribute
        /// selections and its own COD amount. Calls AttributeCodService per package so that each
        /// gets its own COD from its selected attribute options.
        /// </summary>
        Task SaveForPackagesAsync(int orderId, List<OrderPackageGoodsModel> packages, int updatedBy, string updatedByUserName, bool removeExisting = false);

        /// <summary>
        /// Lists all attribute rows for a single order. Used by detail/preview to render the
        /// policy and COD details on the order card.
        /// </summary>
        Task<List<OrderGoodsAttributeItem>> GetByOrderIdAsync(int orderId);

        /// <summary>
        /// Batch load attribute rows for many orders at once. Returns dictionary keyed by OrderId.
        /// </summary>
        Task<Dictionary<int, List<OrderGoodsAttributeItem>>> GetByOrderIdsAsync(List<int> orderIds);

        /// <summary>
        /// Get selected attribute options grouped by package ID for deserialization.
        /// </summary>
        Task<Dictionary<int, List<SelectedGoodsAttributeModel>>> GetSelectedByPackageAsync(int orderId);
    }
}
