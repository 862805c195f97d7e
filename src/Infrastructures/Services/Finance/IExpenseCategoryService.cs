using System.Collections.Generic;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Service quản lý danh mục thu chi (ExpenseCategory)
    /// </summary>
    public interface IExpenseCategoryService
    {
        /// <summary>
        /// Tìm kiếm danh mục thu chi theo bộ lọc
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <returns>Kết quả tìm kiếm</returns>
        Task<SmartTableResult<ExpenseCategoryItem>> Search(SmartTableParam param);

        /// <summary>
        /// Lấy thông tin danh mục thu chi theo ID
        /// </summary>
        /// <param name="id">ID danh mục</param>
        /// <returns>Thông tin chi tiết</returns>
        Task<ExpenseCategoryItem> GetByIdAsync(int id);

        /// <summary>
        /// Tạo mới hoặc cập nhật danh mục thu chi
        /// </summary>
        /// <param name="model">Dữ liệu danh mục</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> CreateOrUpdateAsync(ExpenseCategoryModel model, CurrentUser currentUser);

        /// <summary>
        /// Xóa danh mục thu chi (soft delete)
        /// </summary>
        /// <param name="id">ID danh mục</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser);

        /// <summary>
        /// Lấy tất cả danh mục thu chi (active)
        /// </summary>
        /// <returns>Danh sách danh mục</returns>
        Task<List<ExpenseCategoryItem>> GetAllAsync();

        /// <summary>
        /// Kiểm tra tên danh mục có tồn tại trong CompanyId của polygon đã cho hay không
        /// </summary>
        /// <param name="name">Tên danh mục</param>
        /// <param name="excludeId">ID danh mục loại trừ (dùng khi update)</param>
        /// <returns>True nếu tồn tại, false nếu không</returns>
        Task<bool> IsNameExistsAsync(string name, int excludeId = 0);

        /// <summary>
        /// Lấy danh sách danh mục thu chi dạng cây (hierarchy)
        /// </summary>
        /// <returns>Danh sách cây danh mục</returns>
        Task<List<ExpenseCategoryItem>> GetHierarchyAsync();

        /// <summary>
        /// Lấy danh sách danh mục gốc (không có parent)
        /// </summary>
        /// <returns>Danh sách danh mục gốc</returns>
        Task<List<ExpenseCategoryItem>> GetRootCategoriesAsync();

        /// <summary>
        /// Lấy danh sách danh mục con của một danh mục cha
        /// </summary>
        /// <param name="parentId">ID danh mục cha</param>
        /// <returns>Danh sách danh mục con</returns>
        Task<List<ExpenseCategoryItem>> GetChildrenAsync(int parentId);

        /// <summary>
        /// Kiểm tra danh mục có thể xóa được hay không (không có con)
        /// </summary>
        /// <param name="id">ID danh mục</param>
        /// <returns>True nếu có thể xóa</returns>
        Task<bool> CanDeleteAsync(int id);
    }
}
