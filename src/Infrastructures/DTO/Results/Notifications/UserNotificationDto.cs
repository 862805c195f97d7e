/*
 * Carries one notification as a user sees it: its content, action link and data, priority, read
 * state and times, with the category's names, group, icon and colour copied in beside it. IsRead
 * and the nullable ReadAt are separate properties, so nothing here keeps them in step. Reading
 * both is the only way to tell "read with no time recorded" apart from "read at a known time".
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications
{
    /// <summary>
    /// DTO cho thuong bao cua user
    /// </summary>
    public class UserNotificationDto
    {
        public Guid Id { get; set; }
        public Guid NotificationId { get; set; }
        public string? Title { get; set; }
        public string? Content { get; set; }
        public string? ImageUrl { get; set; }
        public string? ActionUrl { get; set; }
        public string? ActionData { get; set; }
        public int Priority { get; set; }
        public bool IsRead { get; set; }
        public DateTimeOffset? ReadAt { get; set; }
        public DateTimeOffset CreatedTime { get; set; }
        
        // Category info for icon & navigation
        public string? CategorySystemName { get; set; }
        public string? CategoryDisplayName { get; set; }
        public string? CategoryGroupName { get; set; }
        public string? CategoryGroupDisplayName { get; set; }
        public string? CategoryIcon { get; set; }
        public string? CategoryColor { get; set; }
    }
}
