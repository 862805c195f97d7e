/*
 * Targets an ads issue can point at, numbered 1 to 5.
 */
using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>What an ads issue points at.</summary>
public enum AdsIssueEntityType
{
    [Description("Tài khoản")]
    Account = 1,
    [Description("Chiến dịch")]
    Campaign = 2,
    [Description("Kết nối")]
    Connection = 3,
    [Description("Số liệu")]
    Metrics = 4,
    [Description("Nền tảng")]
    Platform = 5,
}
