using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Resolves what a chat caller may see (see <see cref="IChatVisibilityResolver"/>). The four data
    /// tiers derive from the caller's role set plus a per-user override read straight from
    /// <see cref="UserPreference"/>; the guarded-channel list derives from reference data. Together they
    /// produce the <see cref="ChatVisibility"/> handed to
    /// <see cref="IChatScopeService.GetConversationReadFilter"/>.
    /// </summary>
    public class ChatVisibilityResolver : IChatVisibilityResolver
    {
        private const string RoleFounder = "Founder";
        private const string RoleViewAll = "ChatConversation.ViewAll";
        private const string RoleViewChannel = "ChatConversation.ViewChannel";
        private const string RoleDistributionManage = "ChatDistribution.Manage";

        private readonly IRepository<ChatChannel> _channelRepository;
        private readonly IRepository<ChatChannelStaff> _channelStaffRepository;
        private readonly IRepository<UserPreference> _userPreferenceRepository;
        private readonly IRepository<ChatConversationAssignment> _assignmentRepository;
        private readonly IUserRoleResolver _roleResolver;

        public ChatVisibilityResolver(
            IRepository<ChatChannel> channelRepository,
            IRepository<ChatChannelStaff> channelStaffRepository,
            IRepository<UserPreference> userPreferenceRepository,
            IRepository<ChatConversationAssignment> assignmentRepository,
            IUserRoleResolver roleResolver)
        {
            _channelRepository = channelRepository;
            _channelStaffRepository = channelStaffRepository;
            _userPreferenceRepository = userPreferenceRepository;
            _assignmentRepository = assignmentRepository;
            _roleResolver = roleResolver;
        }

        /// <summary>
        /// Distribution management users (<c>ChatDistribution.Manage</c>) manage the whole queue, so their
        /// queue read is unfiltered; every other caller goes through the normal visibility resolver.
        /// </summary>
        public async Task<ChatVisibility> ResolveForQueueAsync(int userId)
        {
            // Role lookup is skipped for non-positive ids, which fall through to the anonymous
            // Self result.
            if (userId > 0)
            {
                var roles = await _roleResolver.GetRolesAsync(userId);
                if (roles.Contains(RoleDistributionManage))
                    return ChatVisibility.Everything(userId);
            }
            return await ResolveAsync(userId);
        }

        public async Task<ChatVisibility> ResolveAsync(int userId)
        {
            // Guarded channels are those not in Pooled mode; they are read before the user check
            // because even the anonymous result carries them.
            var guardedChannelIds = await _channelRepository.QueryAll()
                .Where(c => c.AssignmentMode != ChatAssignmentMode.Pooled)
                .Select(c => c.Id)
                .ToListAsync();

            // A non-positive id is treated as no user: Self level with no visible staff, so no
            // past-conversation lookup runs.
            if (userId <= 0)
            {
                return new ChatVisibility
                {
                    Level = ChatVisibilityLevel.Self,
                    UserId = 0,
                    GuardedChannelIds = guardedChannelIds,
                    VisibleStaffIds = Array.Empty<int>()
                };
            }

            var roles = await _roleResolver.GetRolesAsync(userId);

            // Founder / ViewAll need no staff identity and no data — short-circuit.
            if (roles.Contains(RoleFounder) || roles.Contains(RoleViewAll))
                return ChatVisibility.Everything(userId);

            // Only current memberships count: a row must be active and have no leave date, so
            // staff who left a channel lose its channel-wide view.
            var staffRows = await _channelStaffRepository.Query()
                .Where(s => s.StaffId == userId && s.IsActive && s.LeftAt == null)
                .Select(s => new { s.ChatChannelId, s.ChannelRole })
                .ToListAsync();

            var canViewChannel = roles.Contains(RoleViewChannel);
            // Supervisors see their channel regardless of roles; plain members see it only with
            // ViewChannel. Distinct guards against the same channel appearing on several staff
            // rows.
            var visibleChannelIds = staffRows
                .Where(m => m.ChannelRole == ChatChannelRole.Supervisor
                         || (m.ChannelRole == ChatChannelRole.Member && canViewChannel))
                .Select(m => m.ChatChannelId)
                .Distinct()
                .ToList();

            var scope = await ChatUserScope.ReadAsync(_userPreferenceRepository, userId);
            // The caller is always in their own staff list, so the list is never empty for a real
            // user and past conversations are always checked.
            var visibleStaffIds = new List<int> { userId };
            if (scope == DataAccessScope.Subordinates)
            {
                var subordinateIds = await _userPreferenceRepository.Query()
                    .Where(p => p.ManagerId == userId)
                    .Select(p => p.UserId)
                    .ToListAsync();
                visibleStaffIds.AddRange(subordinateIds);
            }

            // Channel outranks Staff, so a supervisor who also has subordinate scope reports
            // Channel; VisibleStaffIds is still filled either way and travels with the result.
            var level = visibleChannelIds.Count > 0 ? ChatVisibilityLevel.Channel
                      : scope == DataAccessScope.Subordinates ? ChatVisibilityLevel.Staff
                      : ChatVisibilityLevel.Self;

            // Subordinate rows could repeat the caller's own id if they name themselves as
            // manager, so the list is deduplicated before it is returned.
            var distinctStaffIds = visibleStaffIds.Distinct().ToList();
            var pastIds = await ReadPastConversationIdsAsync(guardedChannelIds, distinctStaffIds);
            return new ChatVisibility
            {
                Level = level,
                UserId = userId,
                GuardedChannelIds = guardedChannelIds,
                VisibleChannelIds = visibleChannelIds,
                VisibleStaffIds = distinctStaffIds,
                ReadableConversationIds = pastIds
            };
        }

        /// <summary>
        /// The conversation ids the visible staff may keep reading: conversations in which every
        /// assignment a staffer holds keeps read access. Empty when there are no guarded channels or
        /// no visible staff.
        /// </summary>
        private async Task<List<int>> ReadPastConversationIdsAsync(
            List<int> guardedChannelIds, List<int> visibleStaffIds)
        {
            // With no guarded channels there is nothing to keep reading, so the assignment query
            // is skipped entirely.
            if (guardedChannelIds.Count == 0 || visibleStaffIds.Count == 0)
                return new List<int>();

            // A user may keep reading a conversation only if EVERY assignment they have in it keeps
            // access — any false withdraws it. This mirrors the assignment list's KeepReadAccess gate,
            // and so naturally covers multiple assignments in one conversation.
            var rows = await _assignmentRepository.Query()
                .Where(a => visibleStaffIds.Contains(a.StaffId))
                .Select(a => new { a.StaffId, a.ConversationId, a.KeepReadAccess })
                .ToListAsync();

            // Grouping by staffer and conversation means one staffer's withheld assignment does
            // not cancel another visible staffer's access to the same conversation; Distinct then
            // drops the repeats. Example: staffer 7 has two assignments in conversation 40, one
            // keeping access and one not, so 40 is dropped for 7 but stays if staffer 9 kept it.
            return rows
                .GroupBy(a => new { a.StaffId, a.ConversationId })
                .Where(g => g.All(a => a.KeepReadAccess))
                .Select(g => g.Key.ConversationId)
                .Distinct()
                .ToList();
        }
    }
}
