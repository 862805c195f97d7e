/*
 * Keeps an agent's presence history as time intervals, with one open row (no ToTime) per change.
 * SetPresenceAsync works out the effective status and expiry, closes the first open row it finds
 * for the staff member, and inserts a new open row that starts at the same instant. Calls that
 * change neither status nor expiry write nothing, so repeated calls do not pile up duplicate
 * intervals.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Dapper;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.SocialChat;
using Soldevel.BackEnd.Infrastructures.Extensions;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    public partial class ChatAgentPresenceService : IChatAgentPresenceService
    {
        public async Task SetPresenceAsync(ChatAgentPresence presence, DateTimeOffset now, int actorUserId,
            ChatPresenceSource source, string note)
        {
            // An active suspension overrides the agent's own status: with SuspendedUntil at 10:00
            // and now at 09:00 the result is Suspended, but at exactly 10:00 the comparison fails
            // and SelfStatus is used.
            var effective = presence.SuspendedUntil is { } s && s > now
                ? ChatAgentStatus.Suspended
                : presence.SelfStatus;
            // The expiry follows the same rule: SuspendedUntil while the suspension is active,
            // otherwise UntilTime, which may be null.
            var expiresAt = presence.SuspendedUntil is { } u && u > now ? presence.SuspendedUntil : presence.UntilTime;

            // Statuses that fail this check write no log at all and leave any open row as it is.
            if (ChatAgentAvailability.GhiNhatKyDuoc(effective))
            {
                var current = await _presenceLogRepository.Query()
                .FirstOrDefaultAsync(l => l.StaffId == presence.StaffId && l.ToTime == null);
                // Same status and same expiry as the open row means nothing has changed, so the
                // method returns before writing.
                if (current != null && current.Status == effective && current.ExpiresAt == expiresAt) return;
                if (current != null && (current.Status != effective || current.ExpiresAt != expiresAt))
                {
                    // The closed row ends at now, the same instant the new row starts, so
                    // consecutive intervals leave no gap.
                    current.ToTime = now;
                    current.UpdatedTime = now;
                    current.UpdatedBy = actorUserId;
                    current.UpdatedByUserName = presence.UpdatedByUserName;
                    await _presenceLogRepository.UpdateAsync(current);
                }

                // ActorUserId is stored as null when actorUserId is zero or negative, while
                // CreatedBy and UpdatedBy keep the raw value.
                await _presenceLogRepository.InsertAsync(new ChatAgentPresenceLog
                {
                    StaffId = presence.StaffId,
                    Status = effective,
                    FromTime = now,
                    ToTime = null,
                    ExpiresAt = expiresAt,
                    Source = source,
                    ActorUserId = actorUserId > 0 ? actorUserId : null,
                    Note = Cat(note, 255),
                    CreatedTime = now,
                    CreatedBy = actorUserId,
                    CreatedByUserName = presence.UpdatedByUserName,
                    UpdatedTime = now,
                    UpdatedBy = actorUserId,
                    UpdatedByUserName = presence.UpdatedByUserName
                });
            }
        }
    }
}
