namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;

/// <summary>One page of a user's notifications, with the user's unread count over all pages.</summary>
public class NotificationListResult
{
    public List<UserNotificationDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int UnreadCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
