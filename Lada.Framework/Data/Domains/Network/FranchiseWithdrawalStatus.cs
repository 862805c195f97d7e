using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái lệnh rút tiền.</summary>
public enum FranchiseWithdrawalStatus
{
    [Description("Chờ duyệt")]
    Pending = 0,
    [Description("Đã chuyển")]
    Transferred = 1,
    [Description("Từ chối")]
    Rejected = 2,
    [Description("Đã huỷ")]
    Cancelled = 3,

    /// <summary>A paid withdrawal is a transferred one.</summary>
    Paid = Transferred,

    /// <summary>Other spelling.</summary>
    Canceled = Cancelled
}
