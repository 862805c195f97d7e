using System.Security.Claims;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Mcp;

/// <summary>
/// One finished tool call as a tool's OnCompletedAsync sees it: who called (Caller is null when the
/// guard refused), with which arguments, how long it took and what came back.
/// </summary>
public sealed class McpToolCompletion
{
    public string Tool { get; init; } = string.Empty;
    public IDictionary<string, JsonElement>? Arguments { get; init; }
    public string RequestId { get; init; } = string.Empty;
    public long ElapsedMs { get; init; }
    public McpToolOutcome Outcome { get; init; } = new();
    public McpCallerContext? Caller { get; init; }
    public ClaimsPrincipal? User { get; init; }
}

/// <summary>Input of a tool that takes no arguments.</summary>
public sealed class McpEmptyInput
{
}
