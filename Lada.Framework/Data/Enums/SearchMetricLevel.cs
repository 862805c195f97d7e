namespace Lada.Framework.Data.Enums;

/// <summary>Grouping of a search analytics row (by date only, page, query, or page and query).</summary>
public enum SearchMetricLevel
{
    SITE = 1,
    PAGE = 2,
    QUERY = 3,
    PAGE_QUERY = 4,
    Site = 5,
    Page = 6,
    Query = 7,
    PageQuery = 8
}
