using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Bank accounts belonging to users. Two families exist: Search, GetById, CreateOrUpdate and
    /// Delete work on any account with no owner check in their signatures, while SearchByUserId,
    /// GetByIdAndUserId and DeleteByIdAndUserId also take the owning userId so a user can reach
    /// only their own accounts. Endpoints serving a user's own data should use the UserId variants.
    /// DeleteByIdAndUserId separates the owner (userId) from the actor (updatedBy,
    /// updatedByUserName), so an admin deleting on someone's behalf records themselves as updater.
    /// GetById and GetByIdAndUserId return null when no matching account exists.
    /// </summary>
    public interface IUserBankAccountService
    {
        /// <summary>
        /// Tìm kiếm danh sách tài khoản ngân hàng của User theo filter.
        /// </summary>
        /// <param name="param">Tham số tìm kiếm SmartTable</param>
        /// <returns>Danh sách tài khoản ngân hàng của User</returns>
        Task<SmartTableResult<UserBankAccountItem>> Search(SmartTableParam param);

        /// <summary>
        /// Lấy thông tin chi tiết của 1 tài khoản ngân hàng User.
        /// </summary>
        /// <param name="id">ID tài khoản ngân hàng User</param>
        /// <returns>Thông tin chi tiết tài khoản ngân hàng User</returns>
        Task<UserBankAccountModel?> GetById(int id);

        /// <summary>
        /// Thêm mới hoặc cập nhật tài khoản ngân hàng cho User.
        /// </summary>
        /// <param name="model">Thông tin tài khoản ngân hàng User cần lưu</param>
        /// <returns>Kết quả xử lý</returns>
        Task<BaseResult> CreateOrUpdate(UserBankAccountModel model);

        /// <summary>
        /// Xóa tài khoản ngân hàng User (Soft Delete).
        /// </summary>
        /// <param name="model">Thông tin tài khoản ngân hàng User cần xóa</param>
        /// <returns>Kết quả xử lý</returns>
        Task<BaseResult> Delete(UserBankAccountModel model);

        /// <summary>
        /// Lấy danh sách tài khoản ngân hàng theo UserId
        /// </summary>
        /// <param name="userId">ID của User</param>
        /// <returns>Danh sách tài khoản ngân hàng của User</returns>
        Task<List<UserBankAccountItem>> GetByUserId(int userId);

        /// <summary>
        /// Tìm kiếm danh sách tài khoản ngân hàng của User theo UserId và các điều kiện lọc.
        /// </summary>
        /// <param name="param">Tham số tìm kiếm SmartTable</param>
        /// <param name="userId">ID của User</param>
        /// <returns>Danh sách tài khoản ngân hàng của User</returns>
        Task<SmartTableResult<UserBankAccountItem>> SearchByUserId(SmartTableParam param, int userId);

        /// <summary>
        /// Lấy thông tin chi tiết tài khoản ngân hàng theo ID và UserId để đảm bảo user chỉ có thể xem tài khoản của chính mình.
        /// </summary>
        /// <param name="id">ID tài khoản ngân hàng User</param>
        /// <param name="userId">ID của User sở hữu tài khoản</param>
        /// <returns>Thông tin chi tiết tài khoản ngân hàng User</returns>
        Task<UserBankAccountModel?> GetByIdAndUserId(int id, int userId);

        /// <summary>
        /// Xóa tài khoản ngân hàng theo ID và UserId để đảm bảo user chỉ có thể xóa tài khoản của chính mình.
        /// </summary>
        /// <param name="id">ID tài khoản ngân hàng User</param>
        /// <param name="userId">ID của User sở hữu tài khoản</param>
        /// <param name="updatedBy">ID người thực hiện thao tác</param>
        /// <param name="updatedByUserName">Tên người thực hiện thao tác</param>
        /// <returns>Kết quả xử lý</returns>
        Task<BaseResult> DeleteByIdAndUserId(int id, int userId, int updatedBy, string updatedByUserName);
    }
}
