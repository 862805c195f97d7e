/*
 * Collects the column assignments of a batch UPDATE as actions on EF Core's UpdateSettersBuilder
 * and replays them in order when ApplyTo gets a builder. SetAuditFields finds audit properties by
 * name through reflection, converts each value and queues it through SetColumn.
 */
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query;

namespace Lada.Framework.Data.Repositories;

/// <summary>The SET part of a <see cref="BatchUpdateQuery{T}"/>.</summary>
public class BatchUpdateSetter<T> where T : class
{
    private readonly List<Action<UpdateSettersBuilder<T>>> _setters = new();

    public int Count => _setters.Count;

    public BatchUpdateSetter<T> SetColumn<TProperty>(Expression<Func<T, TProperty>> column, TProperty value)
    {
        _setters.Add(builder => builder.SetProperty(column, value));
        return this;
    }

    /// <summary>
    /// Stamps the update audit columns the entity has: UpdatedTime or UpdatedAt, UpdatedBy, and
    /// UpdatedByUserName or UpdatedOnBehalfOf.
    /// </summary>
    public BatchUpdateSetter<T> SetAuditFields(DateTimeOffset at, int userId, string userName)
    {
        var set = false;
        // || short-circuits, so UpdatedAt is tried only when UpdatedTime is missing or read-only;
        // an entity with both gets only UpdatedTime.
        set |= TrySet("UpdatedTime", at) || TrySet("UpdatedAt", at);
        set |= TrySet("UpdatedBy", userId);
        set |= TrySet("UpdatedByUserName", userName) || TrySet("UpdatedOnBehalfOf", userName);
        // Throws only when no group matched; an entity with just UpdatedBy passes with that one
        // column set.
        if (!set)
            throw new InvalidOperationException($"{typeof(T).Name} has no update audit columns.");
        return this;
    }

    internal void ApplyTo(UpdateSettersBuilder<T> builder)
    {
        foreach (var setter in _setters) setter(builder);
    }

    private bool TrySet(string propertyName, object value)
    {
        var property = typeof(T).GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (property == null || !property.CanWrite) return false;
        var converted = ConvertTo(value, property.PropertyType);
        var x = Expression.Parameter(typeof(T), "x");
        var column = Expression.Lambda(Expression.Property(x, property), x);
        // SetColumn is generic, so it is closed over the property type at runtime; the invoke
        // queues the same setter a typed call would.
        var method = typeof(BatchUpdateSetter<T>).GetMethod(nameof(SetColumn))!.MakeGenericMethod(property.PropertyType);
        method.Invoke(this, new[] { column, converted });
        return true;
    }

    private static object? ConvertTo(object value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsInstanceOfType(value)) return value;
        // E.g. at on a DateTime column becomes its DateTime part with the offset dropped, and
        // userId 7 on a string column becomes "7"; a non-numeric string on an int column reaches
        // Convert.ChangeType, which throws.
        return value switch
        {
            DateTimeOffset dto when target == typeof(DateTime) => dto.DateTime,
            int i when target == typeof(string) => i.ToString(),
            string s when target == typeof(int) && int.TryParse(s, out var n) => n,
            _ => Convert.ChangeType(value, target)
        };
    }
}
