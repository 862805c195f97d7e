using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using System;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Contract for customer handover bills: finding customers with transferable orders, listing
    /// them, and creating, approving and cancelling bills. The two Cancel overloads differ: the
    /// model-based one takes no CurrentUser, while the obsolete id-based one does, so moving
    /// callers over changes what user data reaches the service. GetById returns null when not
    /// found. CalculatePriority is synchronous and depends only on the oldest order date, so it can
    /// be called without database access.
    /// </summary>
    public interface ITransferPaymentBillService
    {
        /// <summary>
        /// Tìm kiếm khách hàng có đơn hàng có thể bàn giao cho mục đích bàn giao
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Kết quả tìm kiếm khách hàng</returns>
        Task<SmartTableResult<CustomerTransferPaymentSummaryItem>> SearchCustomersForTransferPayment(SmartTableParam param, CurrentUser currentUser);

        /// <summary>
        /// Lấy danh sách đơn hàng có thể bàn giao của khách hàng
        /// </summary>
        /// <param name="customerId">ID khách hàng</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>Thông tin đơn hàng có thể bàn giao</returns>
        Task<CustomerTransferableOrdersModel> GetTransferableOrdersByCustomer(int customerId, CurrentUser currentUser);

        /// <summary>
        /// Tìm kiếm danh sách phiếu bàn giao theo khách hàng và mục đích bàn giao
        /// </summary>
        Task<SmartTableResult<TransferPaymentBillItem>> Search(SmartTableParam param, CurrentUser currentUser);

        /// <summary>
        /// Lấy thông tin chi tiết phiếu bàn giao theo ID
        /// </summary>
        Task<TransferPaymentBillDetailModel?> GetById(int id, CurrentUser currentUser);

        /// <summary>
        /// Tạo phiếu bàn giao mới
        /// </summary>
        Task<TransferPaymentBillResult> Create(CreateTransferPaymentBillModel model, CurrentUser currentUser);

        /// <summary>
        /// Hủy phiếu bàn giao với lý do hủy
        /// </summary>
        Task<TransferPaymentBillResult> Cancel(CancelTransferPaymentBillModel model);

        /// <summary>
        /// Hủy phiếu bàn giao (backward compatibility)
        /// </summary>
        [Obsolete("Sử dụng Cancel(CancelTransferPaymentBillModel model) thay thế")]
        Task<TransferPaymentBillResult> Cancel(int id, CurrentUser currentUser);

        /// <summary>
        /// Duyệt phiếu bàn giao
        /// </summary>
        Task<TransferPaymentBillResult> Approve(ApproveTransferPaymentBillModel model, CurrentUser currentUser);

        /// <summary>
        /// Tính toán ưu tiên bàn giao dựa thời gian đơn hàng cũ nhất
        /// </summary>
        /// <param name="oldestOrderDate">Ngày của đơn hàng cũ nhất</param>
        /// <returns>Địa độ ưu tiên</returns>
        TransferPaymentBillPriority CalculatePriority(DateTimeOffset oldestOrderDate);
    }
}
