namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// One page of a SmartTable search: its rows, the number of matching rows before paging, the page
/// count and the 1-based range of rows shown.
/// </summary>
public class SmartTableResult<T>
{
    public IEnumerable<T> Items { get; set; } = new List<T>();
    public int TotalRecord { get; set; }
    public int NumberOfPages { get; set; }
    public int From { get; set; }
    public int To { get; set; }
    public int LastPage { get; set; }
}
