using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Service nộp quỹ cho tài xế (DRIVER)
    /// </summary>
    public interface IDriverTransferSlipService
    {
        /// <summary>
        /// Tạo phiếu nộp quỹ mới
        /// </summary>
        Task<DriverTransferSlipResult> Create(CreateDriverTransferSlipModel model, CurrentUser currentUser);

        /// <summary>
        /// Hủy phiếu nộp quỹ
        /// </summary>
        Task<DriverTransferSlipResult> Cancel(int slipId, CurrentUser currentUser);

        /// <summary>
        /// Lấy phiếu PENDING của DRIVER hiện tại
        /// </summary>
        Task<DriverTransferSlipSummary?> GetMyPendingSlip(int driverUserId);

        /// <summary>
        /// Tìm kiếm phiếu nộp quỹ (SmartTable)
        /// </summary>
        Task<SmartTableResult<DriverTransferSlipItem>> Search(SmartTableParam param, CurrentUser currentUser);

        /// <summary>
        /// Chi tiết phiếu nộp quỹ
        /// </summary>
        Task<DriverTransferSlipDetailModel?> GetById(int id, CurrentUser currentUser);

        /// <summary>
        /// Admin duyệt phiếu nộp quỹ
        /// </summary>
        Task<DriverTransferSlipResult> Approve(int slipId, CurrentUser currentUser);

        /// <summary>
        /// Admin từ chối phiếu nộp quỹ
        /// </summary>
        Task<DriverTransferSlipResult> Reject(RejectDriverTransferSlipModel model, CurrentUser currentUser);
    }
}
