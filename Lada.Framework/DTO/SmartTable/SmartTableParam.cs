namespace Lada.Framework.DTO.SmartTable;

/// <summary>
/// Request of a SmartTable screen: filter values, sort and paging. A null Pagination asks for
/// every row.
/// </summary>
public class SmartTableParam
{
    public Search Search { get; set; } = new Search();
    public Sort? Sort { get; set; }
    public Pagination? Pagination { get; set; }
    /// <summary>Raw filter values by key, as sent; each service parses the keys it knows.</summary>
    public Dictionary<string, object?> Queries { get; set; } = new();
}
