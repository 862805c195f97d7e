using System;
using Lada.Framework.Data.Domains.BaseEntities;

namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    public static class ContentActorExtensions
    {
        /// <summary>
        /// Đổ tác nhân và thời điểm vào các cột Created... và Updated... của bản ghi.
        /// </summary>
        public static void Stamp(this BaseEntity entity, ContentActor actor, DateTimeOffset now)
        {
            entity.CreatedBy = actor.UserId;
            entity.UpdatedBy = actor.UserId;
            entity.CreatedByUserName = actor.UserName ?? string.Empty;
            entity.UpdatedByUserName = actor.UserName ?? string.Empty;
            entity.CreatedTime = now;
            entity.UpdatedTime = now;
        }
    }
}
