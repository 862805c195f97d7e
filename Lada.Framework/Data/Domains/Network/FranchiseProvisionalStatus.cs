/*
 * Tracks a provisional franchise amount as pending, confirmed or released.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái khoản tạm tính.</summary>
public enum FranchiseProvisionalStatus
{
    [Description("Chờ chốt")]
    Pending = 0,
    [Description("Đã chốt")]
    Confirmed = 1,
    [Description("Đã giải phóng")]
    Released = 2
}
