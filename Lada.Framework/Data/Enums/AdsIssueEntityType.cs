namespace Lada.Framework.Data.Enums;

public enum AdsIssueEntityType
{
    Account = 1,
    Campaign = 2,
    Connection = 3,
    Metrics = 4,
    Platform = 5,
}
