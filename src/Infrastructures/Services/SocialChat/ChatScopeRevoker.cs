/*
 * Brings a user's live SignalR group memberships back into line with their current chat
 * visibility. RevokeAsync reads the user's connections and tracked groups from the connection
 * registry and resolves visibility. It gets the allowed scope groups through ChatHub and checks
 * conversation rooms with one query on the ids they carry. Each connection then leaves groups no
 * longer allowed and joins allowed groups it lacks, and the registry is updated after each hub
 * call succeeds. RevokeForStaffAsync applies this to a staff member and then to their managers,
 * while RevokeAllAsync applies it to each user id the registry reports as connected.
 */
using Soldevel.BackEnd.Infrastructures.Hubs;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Repositories;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat;

public class ChatScopeRevoker : IChatScopeRevoker
{
    /// <summary>
    /// The removal loop skips this group, so reconciliation never takes a connection out of the
    /// agent group.
    /// </summary>
    private const string AgentGroup = "chat-agents";

    private readonly IHubContext<ChatHub> _hubContext;
    private readonly IChatConnectionRegistry _connectionRegistry;
    private readonly IChatVisibilityResolver _visibilityResolver;
    private readonly IRepository<ChatChannel> _channelRepository;
    private readonly IRepository<ChatConversation> _conversationRepository;
    private readonly IRepository<UserPreference> _userPreferenceRepository;
    private readonly ILogger<ChatScopeRevoker> _logger;

    public ChatScopeRevoker(IHubContext<ChatHub> hubContext, IChatConnectionRegistry connectionRegistry, IChatVisibilityResolver visibilityResolver, IRepository<ChatChannel> channelRepository, IRepository<ChatConversation> conversationRepository, IRepository<UserPreference> userPreferenceRepository, ILogger<ChatScopeRevoker> logger)
    {
        _hubContext = hubContext;
        _connectionRegistry = connectionRegistry;
        _visibilityResolver = visibilityResolver;
        _channelRepository = channelRepository;
        _conversationRepository = conversationRepository;
        _userPreferenceRepository = userPreferenceRepository;
        _logger = logger;
    }

    public async Task RevokeForStaffAsync(int staffId)
    {
        if (staffId <= 0) { return; }

        // Thu hồi nhân viên trước, rồi mới tới các quản lý của nhân viên đó.
        await RevokeAsync(staffId);

        // Manager ids come from the staff member's preference rows, and Distinct makes each
        // manager reconciled once. The filter drops non-positive ids and the staff id itself,
        // which was already handled above.
        List<int> managers = await _userPreferenceRepository.Query()
            .Where(p => p.UserId == staffId && p.ManagerId != null)
            .Select(p => p.ManagerId!.Value)
            .Distinct()
            .ToListAsync();
        foreach (int managerId in managers.Where(id => id > 0 && id != staffId))
        {
            await RevokeAsync(managerId);
        }
    }

    public async Task RevokeAsync(int userId)
    {
        if (userId <= 0) { return; }
        IReadOnlyList<(string ConnectionId, IReadOnlyCollection<string> Groups)> connections =
            _connectionRegistry.ConnectionsOf(userId);
        // With no live connections there is nothing to change, so the resolver and database are
        // not touched.
        if (connections.Count == 0) { return; }

        // Nguồn chân lý của phạm vi: resolver quyền xem.
        ChatVisibility visibility = await _visibilityResolver.ResolveAsync(userId);
        List<string> allowedGroups = await ChatHub.ResolveScopeGroupsAsync(visibility, _channelRepository);
        // Ordinal set for the channel-group membership checks in the loop below.
        HashSet<string> allowed = allowedGroups.ToHashSet(StringComparer.Ordinal);

        // Phòng hội thoại mang thẳng id nên kiểm tra một truy vấn — không tải cả danh sách.
        List<int> openConversationIds = connections
            .SelectMany(c => c.Groups)
            .Select(ChatHub.TryParseConversationGroup)
            .Where(id => id > 0)
            .Distinct()
            .ToList();
        // The query keeps only the open ids that also pass the visibility filter. For example,
        // with rooms open for conversations 5 and 9 and only 5 visible, stillVisible is {5} and
        // room 9 is removed below. An empty id list skips the query entirely.
        HashSet<int> stillVisible = openConversationIds.Count == 0
            ? new HashSet<int>()
            : (await _conversationRepository.Query()
                .Where(visibility.BuildConversationFilter())
                .Where(c => openConversationIds.Contains(c.Id))
                .Select(c => c.Id)
                .ToListAsync()).ToHashSet();

        foreach ((string connectionId, IReadOnlyCollection<string> groups) in connections)
        {
            // Phòng kênh thu bằng hàm của ChatHub, còn phòng hội thoại bằng quyền xem
            // hiện hành.
            foreach (string group in groups)
            {
                if (group == AgentGroup) { continue; }
                int conversationId = ChatHub.TryParseConversationGroup(group);
                // A positive parsed id marks a conversation room, judged by the query result; any
                // other group is judged by the allowed scope set.
                bool stillAllowed = conversationId > 0
                    ? stillVisible.Contains(conversationId)
                    : allowed.Contains(group);
                if (!stillAllowed)
                {
                    await RemoveAsync(connectionId, group, userId);
                }
            }

            // Membership is tested against the registry's snapshot of this connection's groups, so
            // groups removed just above can be re-added if they are still in allowedGroups.
            foreach (string group in allowedGroups.Where(g => !groups.Contains(g)))
            {
                await AddAsync(connectionId, group, userId);
            }
        }
    }

    public async Task RevokeAllAsync()
    {
        foreach (int userId in _connectionRegistry.ConnectedUserIds())
        {
            // Each user is isolated so one failure is logged and the sweep continues with the
            // remaining users.
            try { await RevokeAsync(userId); }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Không thu hồi được phòng realtime của nhân viên {UserId} trong lượt thu hồi toàn bộ", userId);
            }
        }
    }

    private async Task RemoveAsync(string connectionId, string group, int userId)
    {
        try
        {
            await _hubContext.Groups.RemoveFromGroupAsync(connectionId, group);
            // The registry forgets the group only after the hub removal succeeds. On failure the
            // registry still lists it, so a later pass will try the removal again.
            _connectionRegistry.ForgetGroup(connectionId, group);
            _logger.LogInformation("ChatScopeRevoker: gỡ kết nối {ConnectionId} của nhân viên {UserId} khỏi nhóm {Group}",
                connectionId, userId, group);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Không gỡ được kết nối {ConnectionId} khỏi nhóm {Group}", connectionId, group);
        }
    }

    private async Task AddAsync(string connectionId, string group, int userId)
    {
        try
        {
            await _hubContext.Groups.AddToGroupAsync(connectionId, group);
            // The group is tracked only after the hub add succeeds, keeping the registry in step
            // with actual membership.
            _connectionRegistry.TrackGroup(connectionId, group);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Không thêm được kết nối {ConnectionId} của nhân viên {UserId} vào nhóm {Group}",
                connectionId, userId, group);
        }
    }
}
