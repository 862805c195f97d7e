/*
 * A Hangfire dashboard filter whose Authorize grants every request, whoever the user is.
 */
using Hangfire.Annotations;
using Hangfire.Dashboard;

namespace Soldevel.BackEnd.Infrastructures.Hangfires;

/// <summary>
/// Authorization filter for Hangfire Dashboard
/// ALLOWS ALL ACCESS
/// </summary>
public class DashboardAuthorizationFilter : IDashboardAuthorizationFilter
{
    public bool Authorize([NotNull] DashboardContext context)
    {
        return true;
    }
}
