/*
 * Wraps every analytics tool in one fixed pipeline. The sealed ExecuteAsync first checks
 * AnalyticsMcpSettings.Enabled, then runs the subclass's ExecuteAnalyticsAsync, then passes the
 * outcome through PiiOutputGuard before returning it. Each completion goes to
 * IAnalyticsCallLogWriter. Subclasses supply only ExecuteAnalyticsAsync, because the other
 * overrides are sealed. AnalyticsMcpTools lists the tool instances the server exposes.
 */
using ModelContextProtocol.Server;
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Services.Analytics;
using Soldevel.BackEnd.Infrastructures.Services.ContentStore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

public abstract class AnalyticsMcpTool<TInput>(
    string name,
    string title,
    string description)
    : ContentStoreMcpTool<TInput>(
        name,
        title,
        description,
        ["Analytics.Read"],
        "analytics:read",
        writeOperation: true,
        branchScoped: true),
        IAnalyticsMcpTool
    where TInput : class, new()
{
    /// <summary>
    /// Sealed, so no tool can change this code; argument errors use the contract's INVALID_PARAM.
    /// </summary>
    protected sealed override string ArgumentErrorCode => AnalyticsMcpContract.ErrorCodes.InvalidParam;

    protected abstract Task<McpToolOutcome> ExecuteAnalyticsAsync(
        TInput input, IServiceProvider services, CancellationToken cancellationToken);

    protected sealed override async Task<McpToolOutcome> ExecuteAsync(TInput input, ContentActor actor,
        IServiceProvider services, CancellationToken cancellationToken)
    {
        var settings = services.GetRequiredService<AnalyticsMcpSettings>();
        // The switch is checked before any subclass code runs, so a disabled server never touches
        // the analytics source. UNAVAILABLE is one of the codes listed in ErrorCodes.All.
        if (!settings.Enabled)
            return McpToolOutcome.Fail("UNAVAILABLE",
                "MCP số liệu đang tắt (Analytics:Enabled = false) — chưa mở cho tra cứu, liên hệ đội phát triển.");
        var outcome = await ExecuteAnalyticsAsync(input, services, cancellationToken);
        // Failures pass through the guard too, so messages carried in Data or Extra are scanned.
        return GuardOutput(outcome, services, actor.RequestId);
    }

    protected sealed override Task OnCompletedAsync(McpToolCompletion completion, IServiceProvider services,
        CancellationToken cancellationToken) => services.GetRequiredService<IAnalyticsCallLogWriter>().WriteAsync(completion);

    /// <summary>Lần che cuối cùng trước khi trả kết quả: quét Data và Extra, che chỗ giống dữ liệu cá nhân và ghi log.</summary>
    private McpToolOutcome GuardOutput(McpToolOutcome outcome, IServiceProvider services, string requestId)
    {
        // With nothing to scan, the original instance is returned unchanged.
        if (outcome.Data is null && outcome.Extra.Count == 0)
            return outcome;

        var data = PiiOutputGuard.Scan(outcome.Data);
        var extra = PiiOutputGuard.Scan(outcome.Extra.Count == 0 ? null : outcome.Extra);
        // Findings from both scans are summed. The log entry carries the request id, so it can be
        // matched to the call log.
        var findings = data.Findings + extra.Findings;
        if (findings > 0)
        {
            services.GetRequiredService<ILoggerFactory>().CreateLogger(GetType()).LogError(
                "MCP {Tool} PiiOutputGuard che/bỏ {Findings} chỗ giống dữ liệu cá nhân rid={RequestId}: {Warnings}",
                Name, findings, requestId, string.Join(" | ", data.Warnings.Concat(extra.Warnings)));
        }

        // The outcome is rebuilt rather than edited. Extra is left out here and refilled below
        // from the scanned copy.
        var guarded = new McpToolOutcome
        {
            Success = outcome.Success,
            Data = data.Data,
            ErrorCode = outcome.ErrorCode,
            Message = outcome.Message,
            Errors = outcome.Errors,
            Warnings = outcome.Warnings,
            RowCount = outcome.RowCount
        };
        guarded.Warnings.AddRange(data.Warnings);
        guarded.Warnings.AddRange(extra.Warnings);
        // Only a JObject scan result is copied back property by property. Any other shape leaves
        // Extra empty.
        if (extra.Data is JObject extraObject)
            foreach (var property in extraObject.Properties())
                guarded.Extra[property.Name] = property.Value;
        return guarded;
    }
}

public static class AnalyticsMcpTools
{
    /// <summary>
    /// Each call creates fresh tool instances. A new tool must be added here to be exposed.
    /// </summary>
    public static IReadOnlyList<McpServerTool> All() =>
    [
        new DescribeCatalogTool(),
        new QueryShipmentsTool(),
        new QueryStopsTool(),
        new GetPriceTablesTool(),
        new QueryVehiclesTool(),
        new QueryRevenueTool(),
        new QueryClaimsTool(),
        new QueryHubThroughputTool()
    ];
}
