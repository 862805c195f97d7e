using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

/// <summary>
/// The answer of query_vehicles for the fleet table: a snapshot of the active fleet, so it has no
/// period, paging or order, unlike <see cref="AnalyticsQueryData"/>.
/// </summary>
public sealed class FleetQueryData
{
    public string Contract { get; init; } = AnalyticsMcpContract.Stamp;
    public string Table { get; init; } = "doi_xe";
    public QueryFreshnessView Freshness { get; init; } = new();
    public List<string> GroupBy { get; init; } = [];
    public List<string> Metrics { get; init; } = [];
    public int TotalRows { get; init; }
    public JArray Rows { get; init; } = new();
    public JObject Totals { get; init; } = new();
}
