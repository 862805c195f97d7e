namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Paging of a SmartTable request. The table sends a row offset and a page size (Start, Number);
/// the services also page by a 1-based index (PageIndex, PageSize). Both name the same page:
/// whichever of Start and PageIndex was set last decides it, and the other follows from it.
/// Number is the page size under the table's name.
/// </summary>
public class Pagination
{
    private int? _pageIndex;
    private int? _start;

    public int PageIndex
    {
        get
        {
            if (_pageIndex.HasValue)
            {
                return _pageIndex.Value;
            }
            if (_start.HasValue && PageSize > 0)
            {
                return Math.Max(_start.Value, 0) / PageSize + 1;
            }
            return 1;
        }
        set
        {
            _pageIndex = value;
            _start = null;
        }
    }

    public int PageSize { get; set; }

    public int Number
    {
        get => PageSize;
        set => PageSize = value;
    }

    /// <summary>
    /// Rows skipped before the page: as sent, or (PageIndex - 1) * PageSize; never negative.
    /// </summary>
    public int Start
    {
        get
        {
            if (_start.HasValue)
            {
                return Math.Max(_start.Value, 0);
            }
            if (PageIndex <= 1 || PageSize <= 0)
            {
                return 0;
            }
            long start = (long)(PageIndex - 1) * PageSize;
            return start > int.MaxValue ? int.MaxValue : (int)start;
        }
        set
        {
            _start = value;
            _pageIndex = null;
        }
    }

    public int NumberOfPages { get; set; }
}
