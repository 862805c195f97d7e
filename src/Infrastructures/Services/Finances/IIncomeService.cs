using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho service quản lý phiếu thu
    /// </summary>
    public interface IIncomeService
    {
        /// <summary>
        /// Tìm kiếm danh sách phiếu thu theo filter.
        /// </summary>
        Task<SmartTableResult<IncomeItem>> Search(SmartTableParam param, CurrentUser currentUser);

        /// <summary>
        /// Lấy thông tin chi tiết của 1 phiếu thu.
        /// </summary>
        Task<IncomeItem?> GetById(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Thêm mới hoặc cập nhật phiếu thu.
        /// </summary>
        Task<BaseResult> CreateOrUpdate(IncomeModel model, CurrentUser currentUser);

        /// <summary>
        /// Phê duyệt phiếu thu.
        /// </summary>
        Task<BaseResult> Approve(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Từ chối phiếu thu.
        /// </summary>
        Task<BaseResult> Reject(Guid id, string rejectReason, CurrentUser currentUser);

        /// <summary>
        /// Đánh dấu đã nhận tiền phiếu thu.
        /// </summary>
        Task<BaseResult> MarkAsReceived(Guid id, CurrentUser currentUser, string note = "");

        /// <summary>
        /// Xóa phiếu thu (Soft Delete).
        /// </summary>
        Task<BaseResult> Delete(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Nộp quỹ cho tài xế (DRIVER) - truyền tham số trực tiếp
        /// </summary>
        /// <param name="userId">ID người nộp tiền</param>
        /// <param name="amount">Số tiền</param>
        /// <param name="transferDate">Ngày chuyển</param>
        /// <param name="note">Ghi chú</param>
        /// <param name="proofImage">Ảnh chứng từ</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả thao tác</returns>
        Task<BaseResult> SubmitDeposit(int userId, decimal amount, DateTime transferDate, string note, IFormFile proofImage, CurrentUser currentUser);
    }
}
