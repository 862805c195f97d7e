using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Cách trả cước của đơn, nhìn từ ví bưu cục.</summary>
public enum FranchisePayMode
{
    [Description("Người gửi trả ngay")]
    SenderPaysNow = 0,
    [Description("Trừ ví người gửi")]
    SenderPaysFromWallet = 1,
    [Description("Người nhận trả")]
    ReceiverPays = 2,
    [Description("Thu khi lấy hàng")]
    CollectAtPickup = 3
}
