using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

public enum UserTrackAction
{
    [Description("Nộp cọc trách nhiệm")]
    CashDeposit = 1,
    [Description("Xác nhận nhận cọc")]
    DepositReceived = 2,
}
