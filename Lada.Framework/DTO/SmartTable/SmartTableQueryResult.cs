namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// What SmartTableSearch gives back: the shaped query, not yet run, and the counts taken before
/// paging. Items carries those counts as a SmartTable result whose rows the caller fills once it
/// has loaded and mapped Data.
/// </summary>
public class SmartTableQueryResult<T>
{
    public IQueryable<T> Data { get; set; }
    public SmartTableResult<T> Items { get; set; } = new SmartTableResult<T>();

    public int TotalRecord
    {
        get => Items.TotalRecord;
        set => Items.TotalRecord = value;
    }

    public int NumberOfPages
    {
        get => Items.NumberOfPages;
        set => Items.NumberOfPages = value;
    }

    public int From
    {
        get => Items.From;
        set => Items.From = value;
    }

    public int To
    {
        get => Items.To;
        set => Items.To = value;
    }
}
