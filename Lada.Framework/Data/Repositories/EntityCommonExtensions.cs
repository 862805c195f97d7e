using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Infrastructures.Helpers;

namespace Lada.Framework.Data.Repositories;

/// <summary>
/// Stamps the audit fields of an entity before it is saved. A row not stamped yet (no CreatedTime)
/// also gets its creator and creation time; every call sets the update time, and the updater when
/// one is given (a call without a user keeps the updater the row has).
/// The same instance is returned, so calls can be chained.
/// </summary>
public static class EntityCommonExtensions
{
    public static T UpdateCommonInt<T>(this T entity, int updatedBy = 0, string? updatedByUserName = null)
        where T : BaseEntityWithKey<int>
    {
        Stamp(entity, updatedBy, updatedByUserName);
        return entity;
    }

    /// <summary>Also gives a new row a fresh Guid when it has none.</summary>
    public static T UpdateCommonGuid<T>(this T entity, int updatedBy = 0, string? updatedByUserName = null)
        where T : BaseEntityWithKey<Guid>
    {
        if (entity.Id == Guid.Empty)
            entity.Id = Guid.NewGuid();
        Stamp(entity, updatedBy, updatedByUserName);
        return entity;
    }

    /// <summary>
    /// Stamps a row about to be inserted as created now by the given user (and updated by the same
    /// user at the same time), whatever it held before.
    /// </summary>
    public static T UpdateCreation<T>(this T entity, int createdBy = 0, string? createdByUserName = null)
        where T : BaseEntity
    {
        var now = DateTimeHelper.CurrentTime();
        entity.CreatedTime = now;
        entity.CreatedBy = createdBy;
        entity.CreatedByUserName = createdByUserName;
        entity.UpdatedTime = now;
        entity.UpdatedBy = createdBy;
        entity.UpdatedByUserName = createdByUserName;
        return entity;
    }

    private static void Stamp(BaseEntity entity, int userId, string? userName)
    {
        var now = DateTimeHelper.CurrentTime();
        if (entity.CreatedTime == default)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = userId;
            entity.CreatedByUserName = userName;
        }
        entity.UpdatedTime = now;
        if (userId == 0 && userName == null) return;
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
    }
}
