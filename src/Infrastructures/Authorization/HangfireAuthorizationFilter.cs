/*
 * Gates the Hangfire dashboard by letting in only authenticated users who hold the Founder, Admin
 * or Co-Founder role, and refusing every other request.
 */
using Hangfire.Dashboard;

namespace Soldevel.BackEnd.Infrastructures.Authorization
{
    public class HangfireAuthorizationFilter : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context)
        {
            var httpContext = context.GetHttpContext();

            if (httpContext.User?.Identity?.IsAuthenticated != true)
                return false;

            return httpContext.User.IsInRole("Founder")
                || httpContext.User.IsInRole("Admin")
                || httpContext.User.IsInRole("Co-Founder");
        }
    }
}
