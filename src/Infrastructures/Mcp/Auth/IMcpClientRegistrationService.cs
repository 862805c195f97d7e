/*
 * Registers an MCP client from a registration request and returns the outcome; the caller's remote
 * IP is passed along with the request and may be null.
 */
using System.Security.Cryptography;
using Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth
{
    public interface IMcpClientRegistrationService
    {
        Task<McpClientRegistrationOutcome> RegisterAsync(McpClientRegistrationRequest request, string? remoteIp, CancellationToken cancellationToken);
    }
}
