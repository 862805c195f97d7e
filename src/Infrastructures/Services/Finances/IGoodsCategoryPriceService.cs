using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service interface cho chức năng quản lý bảng giá hàng hóa
    /// </summary>
    public interface IGoodsCategoryPriceService
    {
        /// <summary>
        /// Lấy danh sách các bảng giá đặc biệt kèm giá của Paymentet cho một nhóm hàng hóa
        /// </summary>
        /// <param name="goodsCategoryId">Id của nhóm hàng hóa</param>
        /// <param name="priceType">Loại bảng giá (Mặc định: Nội Hạt)</param>
        /// <returns>Danh sách các bảng giá</returns>
        Task<GoodsCategoryPriceMatrixItem?> GetMatrix(int goodsCategoryId, PriceType priceType = PriceType.NoiHat, int customerId = 0);

        /// <summary>
        /// Cập nhật giá
        /// </summary>
        /// <param name="model">Thông tin bảng giá</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> UpdateMatrix(GoodsCategoryPriceListModel model);

        /// <summary>
        /// Khởi tạo bảng giá cho hàng hóa
        /// </summary>
        /// <param name="model">Thông tin khởi tạo bảng giá</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> InitMatrix(InitGoodsCategoryPriceMatrixModel model);

        /// <summary>
        /// Xóa bảng giá cho hàng hóa
        /// </summary>
        /// <param name="goodsCategoryId">Id hàng hóa</param>
        /// <param name="updatedBy">Id người thực hiện</param>
        /// <param name="updatedByUserName">Tên người thực hiện</param>
        /// <param name="customerId">Khách hàng cụ thể (mặc định là Không hạn chế)</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> DeleteMatrix(int goodsCategoryId, int updatedBy, string updatedByUserName, int customerId = 0);

        /// <summary>
        /// Lấy danh sách các loại hàng tương ứng với bảng giá đặc biệt theo khách hàng
        /// </summary>
        Task<List<GoodsCategoryPriceTableItem>> GetCategoriesWithPriceTable(int customerId = 0);
    }
}
