using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Notifications;

/// <summary>One sent (or scheduled) notification. Scope: 0 all users, 1 a permission group (ScopeValue its id), 2 and 3 listed user ids. Status: 1 scheduled, 2 sent.</summary>
public class Notification : BaseEntityWithKey<Guid>
{
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public int CategoryId { get; set; }
    public virtual NotificationCategory Category { get; set; }
    public int Priority { get; set; }
    public string? ActionUrl { get; set; }
    public string? ActionData { get; set; }
    public int Scope { get; set; }
    public string? ScopeValue { get; set; }
    public int? SenderId { get; set; }
    public DateTimeOffset? ScheduledAt { get; set; }
    public int Status { get; set; }
    public DateTimeOffset? SentAt { get; set; }
    public virtual ICollection<UserNotification> UserNotifications { get; set; } = new List<UserNotification>();
}
