namespace Lada.Framework.Infrastructures.Helpers;

/// <summary>
/// A page read from a SmartTable request: 1-based index and size, and the rows to skip and take.
/// </summary>
public readonly record struct SmartTablePaging(int PageIndex, int PageSize)
{
    public int SkipCount => (int)Math.Min((long)(PageIndex - 1) * PageSize, int.MaxValue);
    public int Take => PageSize;
}
