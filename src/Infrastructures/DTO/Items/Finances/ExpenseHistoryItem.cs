using System;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Chi tiết lịch sử thay đổi trạng thái phiếu chi
/// </summary>
public class ExpenseHistoryItem : BaseItem<int>
{
    /// <summary>
    /// ID phiếu chi
    /// </summary>
    public Guid ExpenseId { get; set; }

    /// <summary>
    /// Trạng thái trước khi thay đổi
    /// </summary>
    public ExpenseStatus? OldStatus { get; set; }

    /// <summary>
    /// Trạng thái mới
    /// </summary>
    public ExpenseStatus NewStatus { get; set; }

    /// <summary>
    /// Tên trạng thái trước (hiển thị)
    /// </summary>
    public string OldStatusDisplay { get; set; } = "";

    /// <summary>
    /// Tên trạng thái mới (hiển thị)
    /// </summary>
    public string NewStatusDisplay { get; set; } = "";

    /// <summary>
    /// Người thực hiện hành động
    /// </summary>
    public string ActionByUserName { get; set; } = string.Empty;

    /// <summary>
    /// Lý do thay đổi trạng thái
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string? Note { get; set; }
}
