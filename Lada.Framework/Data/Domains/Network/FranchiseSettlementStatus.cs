using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái bảng quyết toán tháng.</summary>
public enum FranchiseSettlementStatus
{
    [Description("Nháp")]
    Draft = 0,
    [Description("Đã gửi bưu cục")]
    Published = 1,
    [Description("Đã xác nhận")]
    Confirmed = 3,
    [Description("Đã khoá")]
    Locked = 4,
    [Description("Đã xuất hoá đơn")]
    Invoiced = 5,
    [Description("Đã giải phóng")]
    Released = 6,

    /// <summary>A published settlement awaits the agency's confirmation.</summary>
    Awaiting = Published
}
