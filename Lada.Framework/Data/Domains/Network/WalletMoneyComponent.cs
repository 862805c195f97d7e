/*
 * Names the money part a wallet entry concerns, such as collected cash, outbound or inbound fee,
 * or transfer fee; None is 0, the default.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Thành phần tiền của một bút toán.</summary>
public enum WalletMoneyComponent
{
    [Description("Không")]
    None = 0,
    [Description("Tiền thu hộ")]
    Collect = 1,
    [Description("Cước chiều đi")]
    SourceFee = 2,
    [Description("Cước chiều đến")]
    DestFee = 3,
    [Description("Phí chuyển")]
    TransferFee = 4,
    [Description("Không rõ")]
    Unknown = 5,
    [Description("Số tiền")]
    Amount = 6
}
