namespace Lada.Framework.Data.Enums;

public enum AdsEntityLevel
{
    Ad = 1,
    AdGroup = 2,
    Ads = 3,
    AdsGroup = 4,
    Campaign = 5,
    Group = 6,
}
