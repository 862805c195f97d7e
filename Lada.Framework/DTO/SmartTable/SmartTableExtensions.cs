using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Runs a SmartTable request over a query the service has already filtered: counts the matches,
/// orders by Sort.Predicate when it names a property, takes the requested page and maps the rows.
/// Filtering stays with the services, which alone know what the keys of PredicateObject mean.
/// </summary>
public static class SmartTableExtensions
{
    public static async Task<SmartTableResult<TResult>> ToSmartTableResultAsync<TSource, TResult>(
        this IQueryable<TSource> query,
        SmartTableParam param,
        Func<TSource, TResult> selector,
        CancellationToken cancellationToken = default)
    {
        var total = await CountAsync(query, cancellationToken);

        var ordered = query.ApplySort(param?.Sort);
        var paging = PageOf(param?.Pagination, total);
        if (paging.IsPaged)
        {
            ordered = ordered.Skip(paging.Start).Take(paging.Size);
        }

        var rows = await ToListAsync(ordered, cancellationToken);
        return new SmartTableResult<TResult>
        {
            Items = rows.Select(selector).ToList(),
            TotalRecord = total,
            NumberOfPages = paging.NumberOfPages,
            From = paging.From,
            To = paging.To,
            LastPage = paging.NumberOfPages
        };
    }

    public static Task<SmartTableResult<TSource>> ToSmartTableResultAsync<TSource>(
        this IQueryable<TSource> query,
        SmartTableParam param,
        CancellationToken cancellationToken = default)
    {
        return query.ToSmartTableResultAsync(param, x => x, cancellationToken);
    }

    /// <summary>
    /// Counts the matches, then shapes the rows: customRequest, when given, orders and pages them
    /// itself; otherwise Sort applies, and the page is taken when Search.IsEnablePaging is on.
    /// The rows are not loaded: Data stays a query.
    /// </summary>
    public static SmartTableQueryResult<T> SmartTableSearch<T>(
        this IQueryable<T> query,
        SmartTableParam param,
        Func<IQueryable<T>, IQueryable<T>> customRequest = null)
    {
        var total = query.Count();
        var paging = PageOf(param?.Pagination, total);

        IQueryable<T> data;
        if (customRequest != null)
        {
            data = customRequest(query);
        }
        else
        {
            data = query.ApplySort(param?.Sort);
            if (param?.Search?.IsEnablePaging == true && paging.IsPaged)
            {
                data = data.Skip(paging.Start).Take(paging.Size);
            }
        }

        return new SmartTableQueryResult<T>
        {
            Data = data,
            Items = new SmartTableResult<T>
            {
                TotalRecord = total,
                NumberOfPages = paging.NumberOfPages,
                From = paging.From,
                To = paging.To,
                LastPage = paging.NumberOfPages
            }
        };
    }

    /// <summary>
    /// Orders by the property Sort.Predicate names, case-insensitively, following dots through
    /// navigations. No sort, or a name no property answers to, leaves the query's own order.
    /// </summary>
    public static IQueryable<T> ApplySort<T>(this IQueryable<T> query, Sort sort)
    {
        if (sort == null || string.IsNullOrWhiteSpace(sort.Predicate))
        {
            return query;
        }

        var parameter = Expression.Parameter(typeof(T), "x");
        Expression body = parameter;
        foreach (var name in sort.Predicate.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var property = body.Type.GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy);
            if (property == null)
            {
                return query;
            }
            body = Expression.Property(body, property);
        }

        var ordered = OrderBy(query, parameter, body, sort.Reverse, first: true);

        // Rows that tie on the sort key keep one order between requests when the row has an Id,
        // so no row moves from one page to the next.
        var id = typeof(T).GetProperty("Id", BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        if (id != null && !ReferenceEquals(body, parameter) && !(body is MemberExpression member && member.Member == id))
        {
            ordered = OrderBy(ordered, parameter, Expression.Property(parameter, id), sort.Reverse, first: false);
        }
        return ordered;
    }

    private static IQueryable<T> OrderBy<T>(IQueryable<T> query, ParameterExpression parameter, Expression key, bool descending, bool first)
    {
        var method = first
            ? descending ? nameof(Queryable.OrderByDescending) : nameof(Queryable.OrderBy)
            : descending ? nameof(Queryable.ThenByDescending) : nameof(Queryable.ThenBy);
        var call = Expression.Call(typeof(Queryable), method, new[] { typeof(T), key.Type },
            query.Expression, Expression.Quote(Expression.Lambda(key, parameter)));
        return query.Provider.CreateQuery<T>(call);
    }

    internal static SmartTablePage PageOf(Pagination pagination, int total)
    {
        if (pagination == null || pagination.PageSize <= 0)
        {
            return new SmartTablePage(false, 0, total, total > 0 ? 1 : 0, total > 0 ? 1 : 0, total);
        }

        var size = pagination.PageSize;
        var start = pagination.Start;
        var pages = (int)Math.Ceiling(total / (double)size);
        var from = total == 0 || start >= total ? 0 : start + 1;
        var to = (int)Math.Min((long)start + size, total);
        return new SmartTablePage(true, start, size, pages, from, from == 0 ? 0 : to);
    }

    private static Task<int> CountAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.Provider is IAsyncQueryProvider
            ? query.CountAsync(cancellationToken)
            : Task.FromResult(query.Count());
    }

    private static Task<List<T>> ToListAsync<T>(IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.Provider is IAsyncQueryProvider
            ? EntityFrameworkQueryableExtensions.ToListAsync(query, cancellationToken)
            : Task.FromResult(query.ToList());
    }

    internal readonly record struct SmartTablePage(bool IsPaged, int Start, int Size, int NumberOfPages, int From, int To);
}
