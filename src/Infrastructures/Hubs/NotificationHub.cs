/*
 * Puts each authorized connection into its user's group on connect and takes it out on disconnect,
 * using the id UserHelper reads from the connection's principal.
 */
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace Soldevel.BackEnd.Infrastructures.Hubs;

/// <summary>
/// Live notifications. Each signed-in connection joins the group "user_{UserId}", which
/// NotificationService sends "ReceiveNotification" and "UnreadCountUpdated" to.
/// </summary>
[Authorize]
public class NotificationHub : Hub
{
    /// <summary>
    /// For user id 42 the group is "user_42"; senders must build the name the same way.
    /// </summary>
    public static string UserGroup(int userId) => $"user_{userId}";

    public override async Task OnConnectedAsync()
    {
        // An id of 0 or less joins no group, so that connection receives no per-user messages.
        var userId = UserHelper.GetUserId(Context.User);
        if (userId > 0)
            await Groups.AddToGroupAsync(Context.ConnectionId, UserGroup(userId));
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        // Removal uses the same id check, so only a connection that could have joined a group is
        // removed.
        var userId = UserHelper.GetUserId(Context.User);
        if (userId > 0)
            await Groups.RemoveFromGroupAsync(Context.ConnectionId, UserGroup(userId));
        await base.OnDisconnectedAsync(exception);
    }
}
