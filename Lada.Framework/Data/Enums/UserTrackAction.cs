using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>What a UserTrack entry records.</summary>
public enum UserTrackAction
{
    [Description("Nộp tiền")]
    CashDeposit = 1,
    [Description("Nhận tiền nộp")]
    DepositReceived = 2,
}
