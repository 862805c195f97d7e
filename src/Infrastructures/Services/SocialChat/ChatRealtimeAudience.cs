/*
 * Picks the SignalR groups that should get a conversation event, based on how the channel assigns
 * its chats. The result is passed straight to the hub's group send.
 */
using Soldevel.BackEnd.Infrastructures.Hubs;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

/// <summary>Quyết định đẩy realtime vào nhóm nào theo kiểu gán của kênh.</summary>
public static class ChatRealtimeAudience
{
    public static IReadOnlyList<string> Resolve(ChatAssignmentMode? mode, int chatChannelId, int? assignedStaffId)
    {
        // In assign-only mode, events go only to the shared agents group. Neither the channel
        // group nor the staff group is added.
        if (mode == ChatAssignmentMode.AssignOnly)
        {
            return ["chat-agents"];
        }

        var groups = new List<string> { ChatHub.ChannelGroup(chatChannelId) };
        // A null or non-positive staff id means nobody is assigned, so only the channel group is
        // returned. For example, channel 7 with staff 0 gives one group; with staff 12 it gives
        // two.
        if (assignedStaffId.HasValue && assignedStaffId.Value > 0)
        {
            groups.Add(ChatHub.StaffGroup(assignedStaffId.Value));
        }
        return groups;
    }
}
