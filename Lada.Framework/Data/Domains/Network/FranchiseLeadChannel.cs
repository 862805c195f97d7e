/*
 * Lists the channels a franchise registration can arrive through: web portal, Google Form, phone,
 * Zalo, Facebook, referral or other.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Kênh tiếp nhận đăng ký.</summary>
public enum FranchiseLeadChannel
{
    [Description("Cổng thông tin web")]
    WebPortal = 0,
    [Description("Google Form")]
    GoogleForm = 1,
    [Description("Điện thoại")]
    Phone = 2,
    [Description("Zalo")]
    Zalo = 3,
    [Description("Facebook")]
    Facebook = 4,
    [Description("Giới thiệu")]
    Referral = 5,
    [Description("Khác")]
    Other = 6
}
