/*
 * Defines one notification category, looked up by SystemName. It holds display and group names,
 * icon and colour, a default priority, and default title, content and action URL templates. It
 * also has a target audience, an active flag, a sort order and the notifications in it.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Notifications;

/// <summary>A kind of notification, found by SystemName; its templates hold {{Name}} placeholders filled when sent.</summary>
public class NotificationCategory : BaseEntityWithKey<int>
{
    public string SystemName { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string GroupName { get; set; } = string.Empty;
    public string GroupDisplayName { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? Color { get; set; }
    public int DefaultPriority { get; set; }
    public string? DefaultTitleTemplate { get; set; }
    public string? DefaultContentTemplate { get; set; }
    public string? DefaultActionUrlTemplate { get; set; }
    /// <summary>
    /// TargetAudience starts as "all" unless set otherwise.
    /// </summary>
    public string TargetAudience { get; set; } = "all";
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public virtual ICollection<Notification> Notifications { get; set; } = new List<Notification>();
}
