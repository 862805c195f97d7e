using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>Level of a daily metrics row; Item is the ad (AdsItem) level the services read, Ad the adapters' name for it.</summary>
public enum AdsMetricLevel
{
    [Description("Tài khoản")]
    Account = 1,
    [Description("Chiến dịch")]
    Campaign = 2,
    [Description("Nhóm quảng cáo")]
    Group = 3,
    [Description("Quảng cáo")]
    Ad = 4,
    [Description("Quảng cáo")]
    Item = Ad,
    [Description("Từ khoá")]
    Keyword = 5,
}
