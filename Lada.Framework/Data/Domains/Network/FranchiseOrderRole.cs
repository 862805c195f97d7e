using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Vai trò của bưu cục với một đơn.</summary>
public enum FranchiseOrderRole
{
    [Description("Bưu cục gửi")]
    Origin = 1,
    [Description("Bưu cục lấy")]
    Pickup = 2,
    [Description("Bưu cục phát")]
    Delivery = 3,
    [Description("Chiều hoàn")]
    Reverse = 4
}
