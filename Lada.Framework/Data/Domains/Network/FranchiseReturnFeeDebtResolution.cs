using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Cách một khoản nợ cước trả hàng được tất toán.</summary>
public enum FranchiseReturnFeeDebtResolution
{
    [Description("Trừ vào phiếu đối soát")]
    OffsetOnSlip = 0,
    [Description("Thu ngoài hệ thống")]
    SettledOutside = 1,
    [Description("Huỷ nợ")]
    Waived = 2
}
