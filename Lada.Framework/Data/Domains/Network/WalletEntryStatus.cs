using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái một bút toán ví nhượng quyền.</summary>
public enum WalletEntryStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Chờ xử lý")]
    Pending = 1,
    [Description("Đã ghi sổ")]
    Posted = 4,
    [Description("Chờ duyệt")]
    PendingApproval = 5,
    [Description("Đã điều chỉnh")]
    Adjusted = 7,
    [Description("Đã quyết toán")]
    Settled = 8,
    [Description("Đã rút")]
    Withdrawn = 9,
    [Description("Đã huỷ")]
    Cancelled = 12,
    [Description("Vô hiệu")]
    Voided = 13,
    [Description("Đã đảo")]
    Reversed = 14,
    [Description("Bị thay thế")]
    Superseded = 15,
    [Description("Thu hồi")]
    Reclaimed = 16,
    [Description("Chỉ ghi sổ")]
    LedgeredOnly = 17,

    /// <summary>A top-up applied to the wallet is posted.</summary>
    Applied = Posted,

    /// <summary>
    /// A manual adjustment (or a withdrawal's reversal) waiting for approval: written as Provisional,
    /// read as PendingApproval by the second-approval flag and as PendingAdjustment by the summary.
    /// </summary>
    Provisional = PendingApproval,
    PendingAdjustment = PendingApproval,

    /// <summary>
    /// A confirmed order line, and a line reconciled or invoiced by its settlement, stay posted: the
    /// balance readers count them under Posted (and Active), as the settlement's closing balance does.
    /// </summary>
    Confirmed = Posted,
    Reconciled = Posted,
    Invoiced = Posted
}
