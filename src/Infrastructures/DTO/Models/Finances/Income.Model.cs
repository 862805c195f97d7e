using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// An income slip, keyed by Guid. It shares the shape of the expense slip but has no payment or
/// bank fields.
/// </summary>
public class IncomeModel : BaseModel<Guid>
{
    /// <summary>
    /// Số tiền
    /// </summary>
    public decimal Amount { get; set; }

    /// <summary>
    /// Loại thu chi
    /// </summary>
    public int IncomeCategoryId { get; set; }

    public string Description { get; set; } = "";

    /// <summary>
    /// Ghi chú
    /// </summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// Nhánh
    /// </summary>
    public string IncomeCategoryName { get; set; } = "";

    /// <summary>
    /// Trạng thái của phiếu thu
    /// </summary>
    public IncomeStatus Status { get; set; }

    /// <summary>
    /// Set only through the approve or reject flow of the slip.
    /// </summary>
    public int? ApprovedBy { get; set; }
    public string? RejectReason { get; set; }
}
