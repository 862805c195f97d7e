namespace Lada.Framework.Infrastructures.Services.Notifications;

/// <summary>Pushes a notification to the registered devices of users.</summary>
public interface IPushNotificationService
{
    /// <summary>
    /// Sends to every active device token of the users. Does nothing when push is not configured;
    /// tokens the push service no longer knows are switched off.
    /// </summary>
    Task SendToUsersAsync(List<int> userIds, string title, string content, Dictionary<string, string> data = null, CancellationToken cancellationToken = default);
}
