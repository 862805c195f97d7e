using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Interface cho service quản lý khoản chi
    /// </summary>
    public interface IExpenseService
    {
        /// <summary>
        /// Tìm kiếm danh sách khoản chi theo filter.
        /// </summary>
        Task<SmartTableResult<ExpenseItem>> Search(SmartTableParam param, CurrentUser currentUser);

        /// <summary>
        /// Lấy thông tin chi tiết của 1 khoản chi.
        /// </summary>
        Task<ExpenseItem?> GetById(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Thêm mới hoặc cập nhật khoản chi.
        /// </summary>
        Task<BaseResult> CreateOrUpdate(ExpenseModel model, CurrentUser currentUser);

        /// <summary>
        /// Phê duyệt khoản chi.
        /// </summary>
        Task<BaseResult> Approve(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Rút về phê duyệt khoản chi.
        /// </summary>
        Task<BaseResult> Unapprove(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Từ chối khoản chi.
        /// </summary>
        Task<BaseResult> Reject(Guid id, string rejectReason, CurrentUser currentUser);

        /// <summary>
        /// Đánh dấu đã chi khoản chi.
        /// </summary>
        Task<BaseResult> MarkAsPaid(Guid id, CurrentUser currentUser, string note = "");

        /// <summary>
        /// Xóa khoản chi (Soft Delete).
        /// </summary>
        Task<BaseResult> Delete(Guid id, CurrentUser currentUser);

        /// <summary>
        /// Duyệt hàng loạt khoản chi.
        /// </summary>
        /// <param name="ids">Danh sách ID khoản chi</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả duyệt hàng loạt</returns>
        Task<BatchApproveResult> BatchApprove(List<Guid> ids, CurrentUser currentUser);
    }
}
