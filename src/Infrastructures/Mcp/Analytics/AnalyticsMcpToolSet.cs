/*
 * Sets up an MCP server's analytics tools and identity. Each instance loads the tool list once,
 * from AnalyticsMcpTools.All(). Apply then writes a new tool collection, the contract instructions
 * and the server info onto the options.
 */
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

public sealed class AnalyticsMcpToolSet
{
    private readonly IReadOnlyList<McpServerTool> _tools = AnalyticsMcpTools.All();

    public IReadOnlyList<McpServerTool> Tools => _tools;

    /// <summary>
    /// Each call builds a new collection. Separate options objects never share one, and adding to a
    /// collection leaves the _tools list unchanged.
    /// </summary>
    public McpServerPrimitiveCollection<McpServerTool> CreateCollection()
    {
        var collection = new McpServerPrimitiveCollection<McpServerTool>();
        foreach (var tool in _tools)
        {
            collection.Add(tool);
        }

        return collection;
    }

    /// <summary>
    /// Any tool collection, instructions or server info already on options is replaced rather than
    /// merged.
    /// </summary>
    public void Apply(McpServerOptions options)
    {
        options.ToolCollection = CreateCollection();
        options.ServerInstructions = AnalyticsMcpContract.Instructions;
        options.ServerInfo = new Implementation
        {
            Name = "orbitra-analytics",
            Version = "0.5.0",
            Title = "Orbitra Logistics — số liệu vận hành",
        };
    }
}
