using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service interface cho chức năng quản lý hệ thống tài khoản kế toán (Chart of Accounts - COA)
    /// </summary>
    public interface IChartOfAccountService
    {
        /// <summary>
        /// Tìm kiếm danh sách tài khoản kế toán theo điều kiện lọc
        /// </summary>
        /// <param name="param">Tham số tìm kiếm SmartTable</param>
        /// <returns>Kết quả tìm kiếm dưới dạng SmartTableResult</returns>
        Task<object> Search(SmartTableParam param);

        /// <summary>
        /// Lấy thông tin chi tiết của tài khoản kế toán theo ID
        /// </summary>
        /// <param name="id">ID của tài khoản kế toán cần lấy thông tin</param>
        /// <returns>Thông tin chi tiết tài khoản kế toán, hoặc null nếu không tìm thấy</returns>
        Task<ChartOfAccountItem?> GetById(int id);

        /// <summary>
        /// Tạo mới hoặc cập nhật thông tin tài khoản kế toán
        /// </summary>
        /// <param name="model">Thông tin tài khoản kế toán cần lưu</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại kèm thông báo lỗi)</returns>
        Task<BaseResult> CreateOrUpdate(ChartOfAccountModel model);

        /// <summary>
        /// Xóa tài khoản kế toán theo ID (soft delete)
        /// </summary>
        /// <param name="id">ID của tài khoản kế toán cần xóa</param>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại)</returns>
        Task<BaseResult> Delete(int id);

        /// <summary>
        /// Gọi SP seed data (xóa theo CompanyId rồi tạo lại từ template)
        /// </summary>
        /// <returns>Kết quả thao tác (thành công hoặc thất bại)</returns>
        Task<BaseResult> SeedData();
    }
}
