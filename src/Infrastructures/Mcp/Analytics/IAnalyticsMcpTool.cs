/*
 * Describes an analytics MCP tool by its name, the roles of which any one grants access, and a
 * required scope; these match the anyOfRoles and requiredScope parameters of
 * IMcpToolGuard.AuthorizeAsync.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Analytics
{
    public interface IAnalyticsMcpTool
    {
        string Name { get; }
        IReadOnlyCollection<string> AnyOfRoles { get; }
        string RequiredScope { get; }
    }
}
