using System.ComponentModel;

namespace Lada.Framework.Data.Enums;

/// <summary>
/// Level of the ad tree an action or keyword belongs to. Controllers, services and adapters name
/// the group and ad levels differently (AdGroup, AdsGroup, Group; Ad, Ads): one level each.
/// </summary>
public enum AdsEntityLevel
{
    [Description("Chiến dịch")]
    Campaign = 1,
    [Description("Nhóm quảng cáo")]
    AdGroup = 2,
    [Description("Nhóm quảng cáo")]
    AdsGroup = AdGroup,
    [Description("Nhóm quảng cáo")]
    Group = AdGroup,
    [Description("Quảng cáo")]
    Ad = 3,
    [Description("Quảng cáo")]
    Ads = Ad,
}
