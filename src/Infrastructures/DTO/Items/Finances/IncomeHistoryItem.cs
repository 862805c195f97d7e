using System;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// Chi tiết lịch sử thay đổi trạng thái phiếu thu
/// </summary>
public class IncomeHistoryItem : BaseItem<int>
{
    /// <summary>
    /// ID phiếu thu
    /// </summary>
    public Guid IncomeId { get; set; }

    /// <summary>
    /// Trạng thái (IncomeStatus với Description từ EnumDescription)
    /// </summary>
    public IncomeStatus Status { get; set; }

    /// <summary>
    /// Người thực hiện hành động
    /// </summary>
    public string ActionByUserName { get; set; } = "";

    /// <summary>
    /// Lý do thay đổi trạng thái
    /// </summary>
    public string? Reason { get; set; }

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string? Note { get; set; }
}
