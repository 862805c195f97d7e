using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái ví của bưu cục nhượng quyền.</summary>
public enum FranchiseWalletStatus
{
    [Description("Mới mở")]
    Open = 0,
    [Description("Đang dùng")]
    Enabled = 1,
    [Description("Tạm dừng")]
    Disabled = 2,
    [Description("Đã đóng")]
    Closed = 3,

    /// <summary>Active and Enabled name the same state.</summary>
    Active = Enabled
}
