namespace Lada.Framework.Data.Domains.Notifications;

/// <summary>One recipient's copy of a notification: read and archived state per user.</summary>
public class UserNotification
{
    public Guid Id { get; set; }
    public Guid NotificationId { get; set; }
    public virtual Notification Notification { get; set; }
    public int UserId { get; set; }
    public bool IsRead { get; set; }
    public DateTimeOffset? ReadAt { get; set; }
    public bool IsArchived { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
}
