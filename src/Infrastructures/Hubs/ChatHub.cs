using System.Globalization;
using Soldevel.BackEnd.Infrastructures.Services.SocialChat;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Hubs;

/// <summary>
/// Realtime of social chat. On connecting, a staff member joins "chat-agents" and the channel/staff
/// groups their visibility allows; a conversation's own group is joined while it is open on
/// screen. ChatScopeRevoker keeps these groups in step when permissions change.
/// </summary>
[Authorize]
public class ChatHub : Hub
{
    public const string AgentGroup = "chat-agents";

    private const string ChannelPrefix = "chat-channel-";
    private const string StaffPrefix = "chat-staff-";
    private const string ConversationPrefix = "chat-conversation-";

    private readonly IChatConnectionRegistry _connectionRegistry;
    private readonly IChatVisibilityResolver _visibilityResolver;
    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IRepository<ChatConversation> _conversationRepository;

    public ChatHub(
        IChatConnectionRegistry connectionRegistry,
        IChatVisibilityResolver visibilityResolver,
        IRepository<ChatChannel> channelRepository,
        IRepository<ChatConversation> conversationRepository)
    {
        _connectionRegistry = connectionRegistry;
        _visibilityResolver = visibilityResolver;
        _channelRepository = channelRepository;
        _conversationRepository = conversationRepository;
    }

    public static string ChannelGroup(int chatChannelId) => ChannelPrefix + chatChannelId.ToString(CultureInfo.InvariantCulture);

    public static string StaffGroup(int staffId) => StaffPrefix + staffId.ToString(CultureInfo.InvariantCulture);

    public static string ConversationGroup(int conversationId) => ConversationPrefix + conversationId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Id hội thoại của một nhóm phòng hội thoại; 0 khi nhóm không phải phòng hội thoại.</summary>
    public static int TryParseConversationGroup(string group)
    {
        if (string.IsNullOrEmpty(group) || !group.StartsWith(ConversationPrefix, StringComparison.Ordinal))
            return 0;
        return int.TryParse(group.AsSpan(ConversationPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var id) && id > 0
            ? id
            : 0;
    }

    /// <summary>
    /// Nhóm kênh và nhóm nhân viên mà phạm vi xem cho phép nghe: kênh không được bảo vệ và kênh
    /// được vận hành, cùng nhân viên trong phạm vi; quản trị nghe mọi kênh.
    /// </summary>
    public static async Task<List<string>> ResolveScopeGroupsAsync(ChatVisibility visibility, IRepository<ChatChannel> channelRepository)
    {
        var channelIds = await channelRepository.Query().Select(c => c.Id).ToListAsync();
        if (visibility.Level == ChatVisibilityLevel.All)
            return channelIds.Select(ChannelGroup).ToList();

        var guarded = visibility.GuardedChannelIds.ToHashSet();
        var owned = visibility.VisibleChannelIds.ToHashSet();
        var groups = channelIds
            .Where(id => !guarded.Contains(id) || owned.Contains(id))
            .Select(ChannelGroup)
            .ToList();
        groups.AddRange(visibility.VisibleStaffIds.Where(id => id > 0).Distinct().Select(StaffGroup));
        return groups;
    }

    public override async Task OnConnectedAsync()
    {
        var userId = UserHelper.GetUserId(Context.User);
        if (userId > 0)
        {
            _connectionRegistry.Track(userId, Context.ConnectionId);
            await JoinAsync(AgentGroup);

            var visibility = await _visibilityResolver.ResolveAsync(userId);
            foreach (var group in await ResolveScopeGroupsAsync(visibility, _channelRepository))
                await JoinAsync(group);
        }
        await base.OnConnectedAsync();
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        _connectionRegistry.Forget(Context.ConnectionId);
        await base.OnDisconnectedAsync(exception);
    }

    /// <summary>Mở một hội thoại trên màn hình: vào phòng của nó nếu phạm vi xem cho phép.</summary>
    public async Task<bool> JoinConversation(int conversationId)
    {
        var userId = UserHelper.GetUserId(Context.User);
        if (userId <= 0 || conversationId <= 0)
            return false;

        var visibility = await _visibilityResolver.ResolveAsync(userId);
        var allowed = await _conversationRepository.Query()
            .Where(visibility.BuildConversationFilter())
            .AnyAsync(c => c.Id == conversationId);
        if (!allowed)
            return false;

        await JoinAsync(ConversationGroup(conversationId));
        return true;
    }

    public async Task LeaveConversation(int conversationId)
    {
        if (conversationId <= 0)
            return;
        var group = ConversationGroup(conversationId);
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, group);
        _connectionRegistry.ForgetGroup(Context.ConnectionId, group);
    }

    private async Task JoinAsync(string group)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, group);
        _connectionRegistry.TrackGroup(Context.ConnectionId, group);
    }
}
