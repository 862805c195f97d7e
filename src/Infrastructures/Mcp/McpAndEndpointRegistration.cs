using System.Security.Cryptography;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;
using Soldevel.BackEnd.Infrastructures.Mcp.Analytics;

namespace Soldevel.BackEnd.Infrastructures.Mcp
{
    /// <summary>
    /// The role list is "any of": holding one listed role is enough. The scope is checked
    /// separately.
    /// </summary>
    public interface IMcpToolGuard
    {
        Task<McpCallerContext> AuthorizeAsync(System.Security.Claims.ClaimsPrincipal user, IReadOnlyCollection<string> anyOfRoles, string? requiredScope, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Bề mặt MCP được phục vụ: kho nội dung hoặc phân tích.
    /// </summary>
    public enum McpSurfaceKind
    {
        /// <summary>
        /// ContentStore is 0, so an unset kind falls back to the content store surface.
        /// </summary>
        ContentStore = 0,
        Analytics = 1
    }
}
