/*
 * Runs in the OpenIddict token endpoint pipeline to re-check the account behind an
 * authorization_code or refresh_token exchange before a token is issued. HandleAsync skips
 * requests that are already rejected, other grant types, and subjects that are not integers. For
 * the rest, it asks DenialReasonAsync for a reason. DenialReasonAsync checks the user's existence,
 * lockout and roles against the surfaces named by the principal's resources. Any reason it returns
 * is logged and turned into an invalid_grant rejection.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.Extensions.Logging;
using OpenIddict.Abstractions;
using OpenIddict.Server;
using static OpenIddict.Abstractions.OpenIddictConstants;
using static OpenIddict.Server.OpenIddictServerEvents;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Gate ở endpoint token: khi đổi authorization_code hoặc refresh token, kiểm lại rằng tài khoản
/// vẫn tồn tại, không bị khoá, không phải Founder và còn role của từng surface đã cấp trong token.
/// Không đạt thì yêu cầu bị từ chối với <c>invalid_grant</c>.
/// </summary>
public sealed class McpTokenRequestUserCheckHandler(
    IUserRepository<User> users,
    IUserRoleResolver roles,
    ILogger<McpTokenRequestUserCheckHandler> logger,
    McpSurfaceRegistry surfaces) : IOpenIddictServerHandler<HandleTokenRequestContext>
{
    /// <summary>
    /// The order int.MaxValue - 100_000 runs this handler after handlers with lower order values,
    /// and it is resolved from the scope on each request.
    /// </summary>
    public static OpenIddictServerHandlerDescriptor Descriptor { get; } =
        OpenIddictServerHandlerDescriptor.CreateBuilder<HandleTokenRequestContext>()
            .UseScopedHandler<McpTokenRequestUserCheckHandler>()
            .SetOrder(int.MaxValue - 100_000)
            .SetType(OpenIddictServerHandlerType.Custom)
            .Build();

    public async ValueTask HandleAsync(HandleTokenRequestContext context)
    {
        if (context.IsRejected)
        {
            return;
        }

        var isRefreshToken = context.Request.IsRefreshTokenGrantType();
        var isAuthorizationCode = context.Request.IsAuthorizationCodeGrantType();
        if (!isRefreshToken && !isAuthorizationCode)
        {
            return;
        }

        var sub = context.Principal?.GetClaim(Claims.Subject);
        // A missing or non-numeric subject leaves the request untouched.
        if (!int.TryParse(sub, out var userId))
        {
            return;
        }

        var denialReason = await DenialReasonAsync(userId, context.Principal!.GetResources());
        if (denialReason is null)
        {
            return;
        }

        logger.LogWarning(
            "OAuth token request từ chối | UserId: {UserId} | Grant: {Grant} | Lý do: {Reason}",
            userId, context.Request.GrantType, denialReason);

        context.Reject(Errors.InvalidGrant, denialReason);
    }

    private async Task<string?> DenialReasonAsync(int userId, IEnumerable<string> resources)
    {
        var user = await users.Query()
            .Where(u => u.Id == userId)
            .Select(u => new { u.Id, u.LockoutEnd })
            .FirstOrDefaultAsync();
        if (user is null)
        {
            return "Tài khoản không còn hoạt động.";
        }

        // Lockout counts only while LockoutEnd is in the future; a null or past value passes.
        if (user.LockoutEnd is { } end && end > DateTimeOffset.UtcNow)
        {
            return "Tài khoản đang bị khoá.";
        }

        var userRoles = await roles.GetRolesAsync(userId) ?? [];
        if (userRoles.Contains("Founder"))
        {
            return "Tài khoản Founder không được dùng qua MCP.";
        }

        // Token có thể gắn nhiều surface — phải còn role của TỪNG surface đã cấp.
        var grantedSurfaces = resources.Select(surfaces.FindByResource).OfType<McpSurface>().Distinct().ToList();
        if (grantedSurfaces.Count == 0)
        {
            grantedSurfaces.Add(surfaces.ContentStore);
        }

        foreach (var surface in grantedSurfaces)
        {
            // The role match is an ordinal prefix test, so a role must start with RolePrefix in
            // exactly the same case.
            if (!userRoles.Any(r => r.StartsWith(surface.RolePrefix, StringComparison.Ordinal)))
            {
                return $"Tài khoản không còn role {surface.RolePrefix}* của {surface.DisplayName}.";
            }
        }

        return null;
    }
}
