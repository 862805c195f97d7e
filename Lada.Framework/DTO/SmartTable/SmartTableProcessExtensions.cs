namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// The name some services page with: the same sort, paging and mapping as ToSmartTableResultAsync.
/// </summary>
public static class SmartTableProcessExtensions
{
    public static Task<SmartTableResult<TResult>> SmartTableProcessAsync<TSource, TResult>(
        this IQueryable<TSource> query,
        SmartTableParam param,
        Func<TSource, TResult> selector,
        CancellationToken cancellationToken = default)
        => query.ToSmartTableResultAsync(param, selector, cancellationToken);
}
