namespace Lada.Framework.Data.Enums;

public enum AdsIssueType
{
    CampaignSyncError = 1,
    ConnectionError = 2,
    FieldOutOfSync = 3,
    MetricsStopped = 4,
    ScheduleOutOfSync = 5,
    StaleAccount = 6,
}
