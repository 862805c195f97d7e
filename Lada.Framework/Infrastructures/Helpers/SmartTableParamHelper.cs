using Lada.Framework.DTO.SmartTable;

namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// Reads the paging of a SmartTable request with a service's own bounds.
/// </summary>
public static class SmartTableParamHelper
{
    /// <summary>
    /// A missing or non-positive page size gives defaultPageSize, a larger one than maxPageSize
    /// is capped; a page index below 1 is 1. The values read are written back to the request.
    /// </summary>
    public static SmartTablePaging ReadPaging(SmartTableParam param, int defaultPageSize, int maxPageSize)
    {
        var requested = param?.Pagination;
        var pageSize = requested != null && requested.PageSize > 0 ? Math.Min(requested.PageSize, maxPageSize) : defaultPageSize;
        var pageIndex = requested != null && requested.PageIndex > 0 ? requested.PageIndex : 1;
        if (param != null)
        {
            param.Pagination ??= new Pagination();
            param.Pagination.PageIndex = pageIndex;
            param.Pagination.PageSize = pageSize;
        }
        return new SmartTablePaging(pageIndex, pageSize);
    }
}
