using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace Lada.Framework.Data;

public static class DeleteWhereExtensions
{
    /// <summary>
    /// Deletes the matching rows in one DELETE statement, straight in the database: tracked
    /// entities are not touched, and the IsDeleted flag is not consulted.
    /// </summary>
    public static Task<int> DeleteWhereAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate,
        CancellationToken cancellationToken = default) where T : class
        => source.Where(predicate).ExecuteDeleteAsync(cancellationToken);
}
