using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data.Repositories;

/// <summary>
/// A conditional set-based UPDATE: <c>WhereQuery(x =&gt; x.Col, value).And()...UpdateAsync(row =&gt;
/// row.SetColumn(...))</c> runs one UPDATE ... WHERE statement and returns the rows it changed, so a
/// caller can use the conditions as a compare-and-set.
/// </summary>
public class BatchUpdateQuery<T> where T : class
{
    private IQueryable<T> _query;

    public BatchUpdateQuery(IQueryable<T> query) => _query = query;

    /// <summary>Adds the condition <c>column == value</c> (IS NULL for a null value).</summary>
    public BatchUpdateQuery<T> WhereQuery<TProperty>(Expression<Func<T, TProperty>> column, TProperty value)
    {
        var holder = new ValueHolder<TProperty>(value);
        Expression right = Expression.Property(Expression.Constant(holder), nameof(ValueHolder<TProperty>.Value));
        var body = Expression.Equal(column.Body, right);
        _query = _query.Where(Expression.Lambda<Func<T, bool>>(body, column.Parameters));
        return this;
    }

    /// <summary>Joins the next condition with AND (every condition must hold).</summary>
    public BatchUpdateQuery<T> And() => this;

    public Task<int> UpdateAsync(Func<BatchUpdateSetter<T>, BatchUpdateSetter<T>> setColumns,
        CancellationToken cancellationToken = default)
    {
        var setter = setColumns(new BatchUpdateSetter<T>());
        if (setter.Count == 0)
            throw new InvalidOperationException("A batch update needs at least one column to set.");
        return _query.ExecuteUpdateAsync(builder => setter.ApplyTo(builder), cancellationToken);
    }

    private sealed class ValueHolder<TValue>
    {
        public ValueHolder(TValue value) => Value = value;
        public TValue Value { get; }
    }
}
