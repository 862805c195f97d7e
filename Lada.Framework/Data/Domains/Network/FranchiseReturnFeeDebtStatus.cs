using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Trạng thái khoản nợ cước trả hàng.</summary>
public enum FranchiseReturnFeeDebtStatus
{
    [Description("Còn nợ")]
    Open = 0,
    [Description("Đã giữ để trừ")]
    Reserved = 1,
    [Description("Đã thu")]
    Collected = 2,
    [Description("Đã huỷ")]
    Cancelled = 3
}
