using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Rewards;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Rewards;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Rewards;

/// <summary>
/// Reward and penalty tickets for drivers. A manual ticket starts as Pending and then becomes
/// Approved, Rejected, Cancelled or Forgiven. Cancel and Forgive take an optional reason, Delete is
/// a soft delete, and CreateFromCashierViolation returns the new ticket id.
/// </summary>
public interface IRewardPenaltyService
{
    // ──────────────────────────────────────────────────────────────
    // TRUY VẤN PHIẾU THƯỞNG PHẠT
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Truy xuất danh sách phiếu thưởng phạt theo dạng bảng.
    /// </summary>
    Task<SmartTableResult<RewardPenaltyTicketItem>> Search(SmartTableParam param);

    // ──────────────────────────────────────────────────────────────
    // NGHIỆP VỤ THAO TÁC PHIẾU THỦ CÔNG
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Tạo phiếu thưởng phạt thủ công (Trạng thái Pending).
    /// </summary>
    Task<BaseResult> CreateManual(RewardPenaltyTicketModel model, CurrentUser currentUser);

    /// <summary>
    /// Phê duyệt phiếu thưởng phạt (Ticket == Approved).
    /// </summary>
    Task<BaseResult> Approve(int id, CurrentUser currentUser);

    /// <summary>
    /// Từ chối phiếu thưởng phạt (Ticket == Rejected).
    /// </summary>
    Task<BaseResult> Reject(int id, CurrentUser currentUser);

    /// <summary>
    /// Hủy hiệu lực phiếu thưởng phạt (Ticket == Cancelled).
    /// </summary>
    Task<BaseResult> Cancel(int id, string? reason, CurrentUser currentUser);

    /// <summary>
    /// Tha thứ phiếu thưởng phạt (Trạng thái Forgiven).
    /// </summary>
    Task<BaseResult> Forgive(int id, string? reason, CurrentUser currentUser);

    // ──────────────────────────────────────────────────────────────
    // XÓA VÀ LẤY CHI TIẾT
    // ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Xóa mềm phiếu thưởng phạt.
    /// </summary>
    Task<BaseResult> Delete(int id, CurrentUser currentUser);

    /// <summary>
    /// Lấy chi tiết phiếu thưởng phạt qua ID.
    /// </summary>
    Task<RewardPenaltyTicketModel?> GetById(int id);

    /// <summary>
    /// Tạo phiếu phạt từ vi phạm thu ngân.
    /// </summary>
    Task<BaseResultWithKey<int>> CreateFromCashierViolation(int userId, string note, CurrentUser currentUser);
}
