/*
 * Builds one audit-log record from an actor, an action, an entity name and id and a diff JSON,
 * copying the actor's id, name, client and request id onto it.
 */
using System;
using Lada.Framework.Data.Domains.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>Tạo bản ghi audit log chuẩn ContentStore.</summary>
    public static class ContentAuditLogFactory
    {
        public static ContentAuditLog Create(ContentActor actor, string action, string entity,
            int? entityId, string diffJson, DateTimeOffset now)
        {
            var log = new ContentAuditLog
            {
                ActorUserId = actor.UserId,
                ActorName = actor.UserName ?? string.Empty,
                Client = actor.Client,
                Action = action,
                Entity = entity,
                EntityId = entityId,
                DiffJson = diffJson,
                RequestId = actor.RequestId,
                At = now,
            };
            // Stamp writes the same actor and time into the Created and Updated columns, matching
            // At.
            log.Stamp(actor, now);
            return log;
        }
    }
}
