namespace Lada.Framework.Data.Enums;

public enum AdsMetricLevel
{
    Account = 1,
    Ad = 2,
    Campaign = 3,
    Group = 4,
    Item = 5,
    Keyword = 6,
}
