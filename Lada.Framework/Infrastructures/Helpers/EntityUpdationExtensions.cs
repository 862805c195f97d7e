using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Stamps only the update audit fields (who and when), leaving the creation fields as they are.
/// The same instance is returned, so calls can be chained.
/// </summary>
public static class EntityUpdationExtensions
{
    public static T UpdateUpdation<T>(this T entity, int userId = 0, string? userName = null)
        where T : BaseEntity
    {
        entity.UpdatedTime = DateTimeHelper.CurrentTime();
        entity.UpdatedBy = userId;
        entity.UpdatedByUserName = userName;
        return entity;
    }
}
