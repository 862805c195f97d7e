namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// Request shape for vehicle queries: Table picks the vehicle table (empty means nhien_lieu); the
/// rest reads as in the other query tools.
/// </summary>
public sealed class QueryVehiclesInput
{
    public string? Table { get; set; }
    public string FromDate { get; set; } = string.Empty;
    public string ToDate { get; set; } = string.Empty;
    public List<string>? GroupBy { get; set; }
    public Dictionary<string, object?>? Filters { get; set; }
    public List<string>? Metrics { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 1000;
    public string? OrderBy { get; set; }
}
