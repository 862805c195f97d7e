/*
 * Tells where an order's official fee was fixed; values start at 1, so the default 0 names no
 * source.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Nơi chốt cước chính thức của đơn.</summary>
public enum OfficialFeeSource
{
    [Description("Khi quét nhập kho")]
    AtInboundScan = 1,
    [Description("Tại bưu cục gốc")]
    DirectAtOrigin = 2,
    [Description("Hàng hoàn về hub")]
    HubReturn = 3,
    [Description("Nội vùng theo khai báo")]
    IntraRegionDeclared = 4
}
