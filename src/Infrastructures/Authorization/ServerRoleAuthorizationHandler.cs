using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Infrastructure;
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.Authorization
{
    /// <summary>
    /// Authorization handler for server-backed role-based API access.
    /// Queries the database on each [Authorize(Roles = "...")] request,
    /// enforcing that roles are sourced from the database, not the JWT.
    ///
    /// Founder Bypass: Automatically grants access to all role-based endpoints
    /// for users with the Founder role, without requiring explicit role attributes.
    /// This ensures Founder has full system access at all time.
    /// </summary>
    public class ServerRoleAuthorizationHandler : IAuthorizationHandler
    {
        private readonly IUserRoleResolver _roleResolver;
        private readonly ILogger<ServerRoleAuthorizationHandler> _logger;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ServerRoleAuthorizationHandler(
            IUserRoleResolver roleResolver,
            ILogger<ServerRoleAuthorizationHandler> logger,
            IHttpContextAccessor httpContextAccessor)
        {
            _roleResolver = roleResolver;
            _logger = logger;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Roles come from the resolver on every call, not from the token's role claims, so a role
        /// change takes effect without a new token.
        /// </summary>
        public async Task HandleAsync(AuthorizationHandlerContext context)
        {
            if (context.User.Identity?.IsAuthenticated != true)
                return;

            // NameIdentifier is present in all ASP.NET Core JWT principals
            var sub = context.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
            // A missing or non-integer NameIdentifier leaves all requirements pending, which leads
            // to denial unless another handler succeeds them.
            if (string.IsNullOrEmpty(sub) || !int.TryParse(sub, out var userId))
                return;

            var roles = await _roleResolver.GetRolesAsync(userId);

            // Founder bypass: Founder can access ALL role-based endpoints without explicit role attributes.
            // This allows Founder to manage the entire system without needing special role checks.
            if (roles.Contains("Founder"))
            {
                var httpContext = _httpContextAccessor.HttpContext;
                // Outside an HTTP request the accessor gives null, so each logged field falls back
                // to "unknown" and the bypass still applies.
                var clientIp = httpContext?.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                var endpoint = httpContext?.Request.Path.Value ?? "unknown";
                var method = httpContext?.Request.Method ?? "unknown";

                _logger.LogInformation(
                    "Founder bypass granted | UserId: {UserId} | IP: {IP} | Endpoint: {Method} {Endpoint}",
                    userId, clientIp, method, endpoint);

                // Succeeds every pending requirement, including ones that are not role
                // requirements. Iterating over a copy is needed because Succeed removes items from
                // the pending set.
                foreach (var requirement in context.PendingRequirements.ToList())
                {
                    context.Succeed(requirement);
                }
                return;
            }

            // Only role requirements are handled here; other kinds are left for their own
            // handlers.
            foreach (var requirement in context.PendingRequirements.ToList())
            {
                if (requirement is RolesAuthorizationRequirement rolesReq)
                {
                    if (rolesReq.AllowedRoles.Any(role => roles.Contains(role)))
                        context.Succeed(requirement);
                }
            }
        }
    }
}
