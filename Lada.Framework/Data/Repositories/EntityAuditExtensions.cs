using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Data.Repositories;

public static class EntityAuditExtensions
{
    /// <summary>
    /// Stamps the audit fields before a write and returns the same entity: UpdatedTime is now, and
    /// the user, when given, becomes UpdatedBy/UpdatedByUserName. An entity never saved (no
    /// CreatedTime yet) gets the same stamp as its creation.
    /// </summary>
    public static T UpdateCommonInt<T>(this T entity, int? updatedBy = null, string? updatedByUserName = null)
        where T : BaseEntity
    {
        var now = DateTimeHelper.CurrentTime();
        entity.UpdatedTime = now;
        if (updatedBy.HasValue)
        {
            entity.UpdatedBy = updatedBy.Value;
            entity.UpdatedByUserName = updatedByUserName;
        }

        if (entity.CreatedTime == default)
        {
            entity.CreatedTime = now;
            if (updatedBy.HasValue)
            {
                entity.CreatedBy = updatedBy.Value;
                entity.CreatedByUserName = updatedByUserName;
            }
        }
        return entity;
    }
}
