namespace Lada.Framework.Data.Enums;

/// <summary>State of a queued search-engine URL notification.</summary>
public enum SearchNotificationStatus
{
    Pending = 1,
    Sent = 2,
    Failed = 3,
    Skipped = 4
}
