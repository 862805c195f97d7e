using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Export;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service interface cho chức năng quản lý bảng giá
    /// </summary>
    public interface IPriceService
    {
        /// <summary>
        /// Lấy bảng giá chi tiết
        /// </summary>
        /// <param name="customerId">Id khách hàng</param>
        /// <param name="goodsCategoryId">
        /// Id hạng mục (nếu có hạng mục thì sẽ lấy bảng giá chi tiết, ngược lại sẽ lấy bảng giá chung)
        /// </param>
        /// <param name="priceType">Loại bảng giá (Mặc định: Nội Hạt)</param>
        /// <returns></returns>
        Task<PriceListModel?> GetPriceList(int customerId, int? goodsCategoryId, PriceType priceType);

        /// <summary>
        /// Cập nhật bảng giá chi tiết
        /// </summary>
        /// <param name="model">Thông tin bảng giá cần cập nhật</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại kèm thông báo lỗi)</returns>
        Task<BaseResult> UpdatePriceList(PriceListModel model);

        /// <summary>
        /// Lấy thông tin phạm vi các đơn giá của khách hàng
        /// </summary>
        Task<List<PriceScopeItem>> GetPriceScopes(int customerId);

        /// <summary>
        /// Lấy mặc định bảng giá của công ty
        /// (Thường là để kiểm tra với quy định của tổng công ty)
        /// </summary>
        /// <param name="priceType">Loại bảng giá (Mặc định: Nội Hạt)</param>
        /// <returns></returns>
        Task<PriceListModel?> GetDefaultPriceList(PriceType priceType);

        /// <summary>
        /// Cập nhật bảng giá mặc định của công ty
        /// </summary>
        /// <param name="model">Thông tin bảng giá cần cập nhật</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại kèm thông báo lỗi)</returns>
        Task<BaseResult> UpdateDefaultPriceList(PriceListModel model);

        /// <summary>
        /// Xuất bảng giá mặc định ra Excel (cho nhà cung cấp)
        /// </summary>
        /// <param name="filePath">Đường dẫn file Excel</param>
        /// <param name="priceType">Loại bảng giá (Mặc định: Nội Hạt)</param>
        /// <returns>Kết quả xuất</returns>
        Task<ExportResult> ExportDefaultPriceList(string filePath, PriceType priceType);

        /// <summary>
        /// Copy toàn bộ số liệu bảng giá từ nguồn sang đích (nguồn/đích = Customer hoặc DefaultTemplate , cùng loại)
        /// </summary>
        Task<CopyPriceListResult> CopyPriceList(CopyPriceListModel model);
    }
}
