namespace Lada.Framework.Data.Enums;

public enum AdsIssueAction
{
    OpenCampaign = 1,
    OpenConnections = 2,
    RetryCampaign = 3,
    SyncAccount = 4,
    SyncMetrics = 5,
}
