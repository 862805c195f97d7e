using System.Linq.Expressions;
using System.Reflection;

namespace Lada.Framework.Data.Repositories;

/// <summary>
/// The soft-delete rule of an entity type: the writable bool IsDeleted property, when it has one,
/// and the filter that keeps the rows not flagged.
/// </summary>
public static class SoftDelete<T> where T : class
{
    public static readonly PropertyInfo? Flag = FindFlag();

    /// <summary><c>x =&gt; x.IsDeleted != true</c>, or null when T has no flag.</summary>
    public static readonly Expression<Func<T, bool>>? NotDeleted = BuildFilter();

    private static PropertyInfo? FindFlag()
    {
        var property = typeof(T).GetProperty("IsDeleted", BindingFlags.Public | BindingFlags.Instance);
        if (property == null || !property.CanWrite) return null;
        return property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?) ? property : null;
    }

    private static Expression<Func<T, bool>>? BuildFilter()
    {
        if (Flag == null) return null;
        var x = Expression.Parameter(typeof(T), "x");
        Expression flag = Expression.Property(x, Flag);
        if (Flag.PropertyType == typeof(bool?))
            flag = Expression.Equal(flag, Expression.Constant(true, typeof(bool?)));
        return Expression.Lambda<Func<T, bool>>(Expression.Not(flag), x);
    }
}
