using System.ComponentModel.DataAnnotations;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

/// <summary>
/// Approval of one transfer bill. Only the bill id is marked Required, and the note and transfer
/// info are capped at 1024 characters each.
/// </summary>
public class ApproveTransferPaymentBillModel : BaseModel<int>
{
    /// <summary>
    /// ID hóa đơn
    /// </summary>
    [Required(ErrorMessage = "ID hóa đơn là bắt buộc")]
    public int TransferPaymentBillId { get; set; }

    /// <summary>
    /// Người duyệt
    /// </summary>
    public int ApprovedBy { get; set; }

    /// <summary>
    /// Ghi chú duyệt
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Ghi chú không được vượt quá 1024 ký tự")]
    public string ApprovalNote { get; set; } = string.Empty;

    /// <summary>
    /// Thông tin chuyển khoản
    /// </summary>
    [MaxLength(1024, ErrorMessage = "Thông tin chuyển khoản không được vượt quá 1024 ký tự")]
    public string TransferInfo { get; set; } = string.Empty;

    /// <summary>
    /// Tên người duyệt (hiển thị)
    /// </summary>
    public string ApprovedByUsername { get; set; } = string.Empty;
}
