using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    /// <summary>
    /// Contract for customer reconciliation slips, from the per-customer overview and reconcilable
    /// orders through creation, approval, rejection, completion and proof images. Read methods take
    /// a userId and write methods take a CurrentUser, so callers must supply the acting user for
    /// every call. A customerId of 0 in GetReconciliableOrdersAsync means no filter by a specific
    /// customer, so callers must not pass 0 expecting an empty list. CreateSlipAsync returns the
    /// new slip's ID, which is the id later passed to approve, upload and log calls.
    /// </summary>
    public interface ICustomerReconciliationSlipService
    {
        /// <summary>
        /// Lấy danh sách tổng hợp đối soát theo khách hàng (customer) theo group theo khu vực.
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <param name="userId">ID người dùng (để xác định quyền truy cập)</param>
        /// <returns>Danh sách tổng hợp đối soát theo khách hàng</returns>
        Task<SmartTableResult<CustomerTransferPaymentSummaryItem>> GetCustomersOverviewAsync(SmartTableParam param, int userId);

        /// <summary>
        /// Lấy danh sách đơn hàng cần đối soát theo khách hàng 
        /// bao gồm các loại phí, đơn hàng hủy (chưa hoàn cước + hoàn cước),
        /// đơn chuyển thu cước delivery, đơn số dư cuối ngày
        /// </summary>
        /// <param name="customerId">ID khách hàng (0 = không filter theo khách hàng cụ thể)</param>
        /// <param name="userId">ID người dùng</param>
        /// <returns>Danh sách đối soát</returns>
        Task<List<CustomerReconciliationSlipDetailItem>> GetReconciliableOrdersAsync(int customerId, int userId);

        /// <summary>
        /// Tạo đề nghị duyệt ghi nợ .
        /// Tự động sinh Code và chuyển trạng thái sang "Đang chờ duyệt".
        /// </summary>
        /// <param name="model">Model đề nghị duyệt ghi nợ</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        /// <returns>ID của đề nghị duyệt ghi nợ vừa tạo</returns>
        Task<int> CreateSlipAsync(CreateCustomerReconciliationSlipModel model, CurrentUser currentUser);

        /// <summary>
        /// Lấy danh sách phiếu đối soát (slip) của khách hàng.
        /// </summary>
        /// <param name="param">Tham số tìm kiếm</param>
        /// <param name="userId">ID người dùng</param>
        /// <returns>Danh sách phiếu đối soát</returns>
        Task<SmartTableResult<CustomerReconciliationSlipItem>> GetSlipsAsync(SmartTableParam param, int userId);

        /// <summary>
        /// Lấy thông tin chi tiết 1 phiếu đối soát slip theo ID.
        /// </summary>
        /// <param name="id">ID phiếu đối soát</param>
        /// <param name="userId">ID người dùng</param>
        /// <returns>Kết quả phiếu đối soát</returns>
        Task<CustomerReconciliationSlipResult> GetSlipByIdAsync(int id, int userId);

        /// <summary>
        /// Duyệt phiếu đối soát ghi nợ.
        /// </summary>
        /// <param name="id">ID phiếu</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        Task ApproveSlipAsync(int id, CurrentUser currentUser);

        /// <summary>
        /// Từ chối phiếu đối soát ghi nợ.
        /// </summary>
        /// <param name="model">Model từ chối với lý do</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        Task RejectSlipAsync(RejectCustomerReconciliationSlipModel model, CurrentUser currentUser);

        /// <summary>
        /// Hoàn thành phiếu đối soát ghi nợ.
        /// </summary>
        /// <param name="model">Model hoàn thành với mã hoàn thành, ngày hoàn thành, nơi tạo</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        Task CompleteSlipAsync(CompleteCustomerReconciliationSlipModel model, CurrentUser currentUser);

        /// <summary>
        /// Upload ảnh chứng từ cho phiếu đối soát ghi nợ.
        /// </summary>
        /// <param name="slipId">ID phiếu</param>
        /// <param name="files">Danh sách files ảnh</param>
        /// <param name="currentUser">Người dùng hiện tại</param>
        Task UploadProofImagesAsync(int slipId, List<IFormFile> files, CurrentUser currentUser);

        /// <summary>
        /// Lấy danh sách log chi tiết của phiếu đối soát
        /// </summary>
        /// <param name="id">ID của phiếu đối soát</param>
        /// <param name="userId">ID người dùng</param>
        /// <returns>Danh sách log</returns>
        Task<List<CustomerReconciliationLogItem>> GetSlipLogsAsync(int id, int userId);
    }
}
