namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// What SmartTableSearch gives back: the shaped query, not yet run, and the count of matches
/// taken before paging.
/// </summary>
public class SmartTableQueryResult<T>
{
    public IQueryable<T> Data { get; set; }
    public int TotalRecord { get; set; }
    public int NumberOfPages { get; set; }
    public int From { get; set; }
    public int To { get; set; }
}
