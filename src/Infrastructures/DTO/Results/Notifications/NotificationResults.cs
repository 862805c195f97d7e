/*
 * Two plain notification shapes with no base class. One is a user's per-category preference, with
 * separate on/off flags for the category, in-app, push and sound. The other is a push payload
 * carrying text, image, action and category styling.
 */
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;

public class NotificationPreferenceDto
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    /// <summary>
    /// These non-nullable strings have no initializers, so they stay null until assigned.
    /// </summary>
    public string CategorySystemName { get; set; }
    public string CategoryDisplayName { get; set; }
    public string CategoryGroupName { get; set; }
    public string CategoryGroupDisplayName { get; set; }
    public bool IsEnabled { get; set; }
    public bool InAppEnabled { get; set; }
    public bool PushEnabled { get; set; }
    public bool SoundEnabled { get; set; }
}

public class NotificationPushDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// Kept apart from Id, which identifies this push record itself.
    /// </summary>
    public Guid NotificationId { get; set; }
    public string Title { get; set; }
    public string Content { get; set; }
    public string ImageUrl { get; set; }
    public string ActionUrl { get; set; }
    public string ActionData { get; set; }
    public int Priority { get; set; } 
    public string CategorySystemName { get; set; }
    public string CategoryIcon { get; set; }
    public string CategoryColor { get; set; }
    public DateTimeOffset CreatedTime { get; set; }
}
