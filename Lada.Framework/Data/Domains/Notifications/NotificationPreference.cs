using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Notifications;

/// <summary>A user's switches for one category; no row means everything enabled.</summary>
public class NotificationPreference : BaseEntityWithKey<int>
{
    public int UserId { get; set; }
    public int CategoryId { get; set; }
    public virtual NotificationCategory Category { get; set; }
    public bool IsEnabled { get; set; } = true;
    public bool InAppEnabled { get; set; } = true;
    public bool PushEnabled { get; set; } = true;
    public bool SoundEnabled { get; set; } = true;
}
