using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Reconciliation ledgers for customers: search, create, confirm, mark transferred and cancel. The
/// userId and CurrentUser arguments carry the caller into each query or state change, so results
/// and permitted actions depend on who asks.
/// </summary>
public interface IReconciliationService
{
    /// <summary>
    /// Tìm kiếm khách hàng có thể đối soát
    /// </summary>
    Task<SmartTableResult<CustomerReconciliationSummaryItem>> SearchCustomersForReconciliation(SmartTableParam param, int userId);

    /// <summary>
    /// Tìm kiếm orders có thể đối soát theo khách hàng
    /// </summary>
    Task<SmartTableResult<ReconciliableOrderItem>> SearchReconciliableOrders(SmartTableParam param, int userId, ReconciliationType? reconciliationType = null);

    /// <summary>
    /// Tìm kiếm sổ đối soát
    /// </summary>
    Task<SmartTableResult<ReconciliationItem>> Search(SmartTableParam param, int userId);

    /// <summary>
    /// Lấy chi tiết sổ đối soát theo ID
    /// </summary>
    Task<ReconciliationDetailModel> GetById(int id, CurrentUser currentUser);

    /// <summary>
    /// Tạo sổ đối soát mới
    /// </summary>
    Task<ReconciliationResult> Create(CreateReconciliationModel model);

    /// <summary>
    /// Xác nhận đối soát
    /// </summary>
    Task<BaseResult> Confirm(int id, CurrentUser currentUser);

    /// <summary>
    /// Cập nhật trạng thái đã chuyển khoản
    /// </summary>
    Task<BaseResult> UpdateTransferred(TransferReconciliationModel model);

    /// <summary>
    /// Hủy sổ đối soát
    /// </summary>
    Task<BaseResult> Cancel(CancelReconciliationModel model);

    /// <summary>
    /// Hủy sổ đối soát (deprecated - dùng Cancel(CancelReconciliationModel) thay thế)
    /// </summary>
    [Obsolete("Sử dụng Cancel(CancelReconciliationModel model) thay thế")]
    Task<BaseResult> Cancel(int id, CurrentUser currentUser);

    /// <summary>
    /// Lưu ảnh chứng từ chuyển tiền của phiếu đối soát
    /// </summary>
    Task<BaseResult> UploadTransferProof(int reconciliationId, List<Microsoft.AspNetCore.Http.IFormFile> files, CurrentUser currentUser);

    /// <summary>
    /// Danh sách ảnh chứng từ chuyển tiền của phiếu đối soát (null khi không có phiếu)
    /// </summary>
    Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.Medias.MediaItem>?> GetTransferProof(int reconciliationId);
}
