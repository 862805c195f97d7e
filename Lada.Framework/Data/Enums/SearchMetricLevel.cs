namespace Lada.Framework.Data.Enums;

/// <summary>Grouping of a search analytics row (by date only, page, query, or page and query); the pull stores the upper-case names, the performance reads name the same levels in Pascal case.</summary>
public enum SearchMetricLevel
{
    SITE = 1,
    PAGE = 2,
    QUERY = 3,
    PAGE_QUERY = 4,
    Site = SITE,
    Page = PAGE,
    Query = QUERY,
    PageQuery = PAGE_QUERY
}
