/*
 * Gates the Hangfire dashboard: a request passes only when its user is authenticated and holds the
 * Founder or Admin role.
 */
using Hangfire.Dashboard;

namespace Soldevel.BackEnd.Infrastructures.Filters;

public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize(DashboardContext context)
    {
        var httpContext = context.GetHttpContext();

        // Allow only Founder and Admin roles to access Hangfire dashboard
        return httpContext.User?.Identity?.IsAuthenticated == true &&
               (httpContext.User.IsInRole("Founder") || httpContext.User.IsInRole("Admin"));
    }
}
