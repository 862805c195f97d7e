using Soldevel.BackEnd.Infrastructures.DTO.Models.Notifications;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Notifications;

namespace Soldevel.BackEnd.Infrastructures.Services.Notifications
{
    /// <summary>
    /// Facade for creating and delivering in-app / push notifications. All template-driven sends go
    /// through <see cref="SendAsync"/> so the delivery pipeline (preferences, FCM, SignalR) is shared.
    /// </summary>
    public interface INotificationService
    {
        /// <summary>Send a templated notification to one user. Silently skipped when no enabled template
        /// for <paramref name="systemName"/> exists.</summary>
        Task SendAsync(string systemName, int targetUserId, Dictionary<string, string>? data = null,
            string? titleOverride = null, string? contentOverride = null);

        /// <summary>
        /// Sends the same template to each user in the list; an empty list sends nothing.
        /// </summary>
        Task SendToUsersAsync(string systemName, List<int> userIds, Dictionary<string, string>? data = null,
            string? titleOverride = null, string? contentOverride = null);

        /// <summary>
        /// Targets every user in roleName through the same pipeline as SendAsync.
        /// </summary>
        Task SendToRoleAsync(string systemName, string roleName, Dictionary<string, string>? data = null,
            string? titleOverride = null, string? contentOverride = null);

        /// <summary>
        /// Goes to all users; titleOverride and contentOverride replace the template's text when
        /// given.
        /// </summary>
        Task SendBroadcastAsync(string systemName, Dictionary<string, string>? data = null,
            string? titleOverride = null, string? contentOverride = null);

        /// <summary>Manual send from the admin Notification Center (user / role / broadcast targets).</summary>
        Task<Guid> SendFromAdminAsync(SendNotificationModel model, int senderId);

        // ----- read / preferences / devices (per authenticated user) -----

        Task<NotificationListResult> GetUserNotificationsAsync(int userId, NotificationFilter filter);
        /// <summary>
        /// Every read and write below is scoped by userId, so a user only touches their own rows.
        /// </summary>
        Task<int> GetUnreadCountAsync(int userId);
        /// <summary>
        /// Notifications are addressed by the per-user Guid, not the shared notification id.
        /// </summary>
        Task MarkAsReadAsync(int userId, Guid userNotificationId);
        Task MarkAllAsReadAsync(int userId);
        Task DeleteAsync(int userId, Guid userNotificationId);

        Task<List<NotificationPreferenceDto>> GetPreferencesAsync(int userId);
        /// <summary>
        /// Preferences decide whether later template sends reach this user.
        /// </summary>
        Task UpdatePreferencesAsync(int userId, List<UpdatePreferenceModel> preferences);

        /// <summary>
        /// Registered tokens are where push delivery goes; removing one stops push to that device.
        /// </summary>
        Task RegisterDeviceTokenAsync(int userId, RegisterDeviceTokenModel model);
        Task RemoveDeviceTokenAsync(int userId, int tokenId);
    }
}
