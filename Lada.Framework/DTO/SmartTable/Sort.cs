namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Sort of a SmartTable request: the property to order by (a dotted path reaches into
/// navigations) and whether the order is descending.
/// </summary>
public class Sort
{
    public string? Predicate { get; set; }
    public bool Reverse { get; set; }
}
