/*
 * Carries one income voucher with its category name, approver details and action flags; the flags
 * are plain settable values that whoever builds the item must set from Status.
 */
using System;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

public class IncomeItem : BaseItem<System.Guid>
{
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public int IncomeCategoryId { get; set; }
    public IncomeStatus Status { get; set; }
    /// <summary>
    /// Ghi chú
    /// </summary>
    public string Note { get; set; } = string.Empty;

    /// <summary>
    /// Tên danh mục
    /// </summary>
    public string IncomeCategoryName { get; set; } = string.Empty;

    public int? ApprovedBy { get; set; }
    public string ApprovedByUserName { get; set; } = "";
    public string? RejectReason { get; set; }

    // Action permissions based on state machine
    public bool CanApprove { get; set; }
    public bool CanReject { get; set; }
    /// <summary>
    /// Like the other two flags, this one is not derived from Status inside this class.
    /// </summary>
    public bool CanMarkAsReceived { get; set; }
}
