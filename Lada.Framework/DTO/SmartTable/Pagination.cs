namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Paging of a SmartTable request: a 1-based page index and a page size. Start, the row offset,
/// follows from them; Number is the page size under the table's own name.
/// </summary>
public class Pagination
{
    public int PageIndex { get; set; } = 1;
    public int PageSize { get; set; }

    public int Number
    {
        get => PageSize;
        set => PageSize = value;
    }

    public int Start
    {
        get
        {
            if (PageIndex <= 1 || PageSize <= 0)
            {
                return 0;
            }
            long start = (long)(PageIndex - 1) * PageSize;
            return start > int.MaxValue ? int.MaxValue : (int)start;
        }
    }

    public int NumberOfPages { get; set; }
}
