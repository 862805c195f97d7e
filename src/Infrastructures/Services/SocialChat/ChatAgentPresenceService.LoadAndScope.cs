/*
 * Loads or creates a staff member's presence row, and decides whether an acting user may act on a
 * given staff member. TrongPhamViAsync calls NhanVienQuanLyDuocAsync, which calls
 * KenhQuanLyDuocAsync. At each step a null result means "no channel restriction", while a set or
 * list limits the scope. The scope is the staff active in channels where the actor is an active
 * Supervisor or Leader, plus the actor.
 */
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class ChatAgentPresenceService : IChatAgentPresenceService
    {
        /// <summary>
        /// Returns the existing row for staffId, or inserts a new one that starts Online. Its
        /// created and updated stamps both get now, and a null actor name is stored as empty.
        /// </summary>
        private async Task<ChatAgentPresence> NapHoacTaoAsync(int staffId, int actorUserId, string actorUserName, DateTimeOffset now)
        {
            var presence = await _presenceRepository.Query().FirstOrDefaultAsync(p => p.StaffId == staffId);
            if (presence != null) return presence;

            presence = new ChatAgentPresence
            {
                StaffId = staffId,
                SelfStatus = ChatAgentStatus.Online,
                CreatedTime = now,
                CreatedBy = actorUserId,
                CreatedByUserName = actorUserName ?? string.Empty,
                UpdatedTime = now,
                UpdatedBy = actorUserId,
                UpdatedByUserName = actorUserName ?? string.Empty
            };
            await _presenceRepository.InsertAsync(presence);
            return presence;
        }

        // ===== Đếm / lọc / an toàn / quản lý =====
        private async Task<bool> TrongPhamViAsync(int staffId, int actorUserId)
        {
            if (staffId <= 0 || actorUserId <= 0) return false;
            // With both IDs positive, a user is always in scope for their own presence.
            if (staffId == actorUserId) return true;

            var quanLy = await NhanVienQuanLyDuocAsync(actorUserId);
            // Unrestricted actors skip channel membership and defer to the staff directory, with
            // all filters null.
            if (quanLy == null) return await _staffDirectory.IsAssignableAsync(staffId, null, null, null);
            return quanLy.Contains(staffId);
        }

        private async Task<HashSet<int>?> NhanVienQuanLyDuocAsync(int actorUserId)
        {
            var kenhCuaToi = await KenhQuanLyDuocAsync(actorUserId);
            if (kenhCuaToi == null) return null;
            // An actor who supervises no channels can reach only themselves. For example, actor 7
            // gives {7}, and actor 0 gives an empty set.
            if (kenhCuaToi.Count == 0) return actorUserId <= 0 ? new HashSet<int>() : new HashSet<int> { actorUserId };

            var cung = await _channelStaffRepository.Query()
                .Where(s => kenhCuaToi.Contains(s.ChatChannelId) && s.IsActive && s.LeftAt == null)
                .Select(s => s.StaffId)
                .Distinct()
                .ToListAsync();
            // The actor is added even when not an active member of those channels.
            cung.Add(actorUserId);
            return cung.ToHashSet();
        }

        private async Task<List<int>?> KenhQuanLyDuocAsync(int actorUserId)
        {
            // Non-positive actors get an empty list rather than null, so they never fall into the
            // unrestricted branch.
            if (actorUserId <= 0) return new List<int>();

            var roles = await _userRoleResolver.GetRolesAsync(actorUserId);
            // Null tells callers the actor holds RoleFounder or RoleDistributionManage and is not
            // limited to channels.
            if (roles.Contains(RoleFounder) || roles.Contains(RoleDistributionManage)) return null;

            return await _channelStaffRepository.Query()
                .Where(s => s.StaffId == actorUserId
                    && s.IsActive && s.LeftAt == null
                    && (s.ChannelRole == ChatChannelRole.Supervisor || s.ChannelRole == ChatChannelRole.Leader))
                .Select(s => s.ChatChannelId)
                .Distinct()
                .ToListAsync();
        }
    }
}
