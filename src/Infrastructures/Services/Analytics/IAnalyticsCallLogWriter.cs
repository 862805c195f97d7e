/*
 * Writes one McpToolCompletion to the analytics call log, asynchronously.
 */
using Soldevel.BackEnd.Infrastructures.Mcp;

namespace Soldevel.BackEnd.Infrastructures.Services.Analytics;

public interface IAnalyticsCallLogWriter
{
    Task WriteAsync(McpToolCompletion completion);
}
