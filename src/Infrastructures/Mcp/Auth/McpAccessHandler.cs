/*
 * Decides whether an authenticated caller may use one MCP surface. Checks run in a fixed order:
 * the principal must carry a user id; a non-"pat" token must list the surface's resource among its
 * audiences; the user row must exist and not be locked out; the roles must not include "Founder"
 * and must contain at least one MCP role. The first check that fails records a reason and stops,
 * so Succeed is reached only when every check passes.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Auth;

/// <summary>
/// Yêu cầu truy cập của <b>một</b> MCP surface.
/// </summary>
public sealed class McpAccessRequirement : IAuthorizationRequirement
{
    /// <summary>Mặc định là surface ContentStore.</summary>
    public McpAccessRequirement() : this(McpSurfaceKind.ContentStore) { }

    /// <summary>
    /// The surface chosen here is what the handler resolves through the surface registry to find
    /// the resource that OAuth tokens must name.
    /// </summary>
    public McpAccessRequirement(McpSurfaceKind surface)
    {
        Surface = surface;
    }

    public McpSurfaceKind Surface { get; }
}

/// <summary>
/// Lớp ủy quyền của MCP: token phải mang định danh người dùng, token OAuth phải cấp cho đúng resource của surface,
/// tài khoản phải còn tồn tại, không bị khoá, không phải Founder và có role MCP.
/// </summary>
public sealed class McpAccessHandler : AuthorizationHandler<McpAccessRequirement>
{
    private readonly IUserRoleResolver _roles;
    private readonly IUserRepository<User> _users;
    private readonly ILogger<McpAccessHandler> _logger;
    private readonly McpSurfaceRegistry _surfaces;

    public McpAccessHandler(IUserRoleResolver roles, IUserRepository<User> users, ILogger<McpAccessHandler> logger, McpSurfaceRegistry surfaces)
    {
        _roles = roles;
        _users = users;
        _logger = logger;
        _surfaces = surfaces ?? throw new ArgumentNullException(nameof(surfaces));
    }

    /// <summary>
    /// An unauthenticated principal gets neither Succeed nor Fail from this handler, so the
    /// requirement stays unmet unless another handler satisfies it. The token checks come before
    /// the database and role lookups, so a wrong token is rejected without touching storage.
    /// </summary>
    protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, McpAccessRequirement requirement)
    {
        // Chưa xác thực thì handler không quyết định gì.
        if (context.User != null && context.User.Identity?.IsAuthenticated == true)
        {
            var userId = McpPrincipal.GetUserId(context.User);
            if (userId == null)
            {
                context.Fail(new AuthorizationFailureReason(this, "Token không mang định danh người dùng"));
                return;
            }

            // Token OAuth phải được cấp cho đúng resource của surface; PAT không qua kiểm tra này.
            if (McpPrincipal.GetAuthMethod(context.User) != "pat")
            {
                // The audience test is an exact Contains on the resource string, so a token issued
                // for another surface's resource fails even when the user is otherwise valid.
                var surface = _surfaces.Get(requirement.Surface);
                var audiences = McpPrincipal.GetAudiences(context.User);
                if (!audiences.Contains(surface.Resource))
                {
                    _logger.LogWarning("MCP chặn token OAuth cấp cho resource khác | UserId: {UserId} | Endpoint: {Resource} | Token aud: {Audiences}",
                        userId, surface.Resource, string.Join(" ", audiences));
                    context.Fail(new AuthorizationFailureReason(this,
                        $"Token không cấp cho {surface.Resource} — kết nối lại connector của đúng endpoint"));
                    return;
                }
            }

            // Only Id and LockoutEnd are projected, which is all the checks below need.
            var token = await _users.Query().Where(u => u.Id == userId.Value).Select(u => new { u.Id, u.LockoutEnd }).FirstOrDefaultAsync();

            if (token == null)
            {
                _logger.LogWarning("MCP chặn user đã xoá / không tồn tại | UserId: {UserId}", userId);
                context.Fail(new AuthorizationFailureReason(this, "Tài khoản không còn hoạt động"));
                return;
            }

            // A null LockoutEnd, or one already in the past, counts as not locked; for example, a
            // LockoutEnd set one minute ago passes.
            if (token.LockoutEnd.HasValue && token.LockoutEnd.Value > DateTimeOffset.UtcNow)
            {
                _logger.LogWarning("MCP chặn user đang bị khoá | UserId: {UserId} | LockoutEnd: {LockoutEnd}", userId, token.LockoutEnd);
                context.Fail(new AuthorizationFailureReason(this, "Tài khoản đang bị khoá"));
                return;
            }

            // A null role list becomes empty, so such a user is later rejected by the MCP role
            // check.
            var roles = await _roles.GetRolesAsync(userId.Value) ?? [];

            // This runs before the MCP role check, so a Founder is blocked even when they also
            // hold an MCP role.
            if (roles.Contains("Founder"))
            {
                _logger.LogWarning("MCP chặn Founder | UserId: {UserId} | Client: {Client}", userId, McpPrincipal.GetClient(context.User));
                context.Fail(new AuthorizationFailureReason(this, "Tài khoản Founder không được dùng qua MCP (plan §7.4d)"));
                return;
            }

            // One role accepted by IsMcpRole is enough.
            if (!roles.Any(McpConstants.IsMcpRole))
            {
                _logger.LogWarning("MCP chặn user không có role MCP ({Prefixes}) | UserId: {UserId}", McpConstants.RolePrefixesText, userId);
                context.Fail(new AuthorizationFailureReason(this, $"Tài khoản chưa có role {McpConstants.RolePrefixesText}"));
                return;
            }

            context.Succeed(requirement);
        }
    }
}
