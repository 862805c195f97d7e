/*
 * Tracks whether a franchise deposit is pending, credited or rejected.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái khoản nạp.</summary>
public enum FranchiseDepositStatus
{
    [Description("Chờ ghi có")]
    Pending = 0,
    [Description("Đã ghi có")]
    Credited = 1,
    [Description("Từ chối")]
    Rejected = 2
}
