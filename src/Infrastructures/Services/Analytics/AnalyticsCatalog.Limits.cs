using Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

/// <summary>Query limits the tools' descriptions promise (400 days, 6 group-by dimensions, pages of 1000 up to 5000 rows).</summary>
public static partial class AnalyticsCatalog
{
    public const string ContractVersion = "contract " + AnalyticsMcpContract.Version;
    public const int MaxDateRangeDays = 400;
    public const int MaxGroupByCount = 6;
    public const int DefaultResultRows = 1000;
    public const int MaxResultRowsCap = 5000;
}
