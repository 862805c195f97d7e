using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// A URL change queued to be told to a search engine (indexing API).
/// </summary>
public class SearchUrlNotification : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public string? Url { get; set; }
    public SearchNotificationType Type { get; set; }
    public SearchNotificationStatus Status { get; set; }
    public DateTimeOffset ScheduledAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    public int Attempts { get; set; }
    public string? Error { get; set; }
}
