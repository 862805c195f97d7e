using Microsoft.AspNetCore.Cors.Infrastructure;

namespace Soldevel.BackEnd.Infrastructures.Middleware;

public static class FrontendOriginValidationExtensions
{
    /// <summary>
    /// Refuses with 403 a request whose Origin header the CORS policy does not allow, so a page of
    /// another site cannot make the browser run a call whose reply CORS would only hide. Requests
    /// without an Origin (tools, server-to-server calls) pass.
    /// </summary>
    public static IApplicationBuilder UseFrontendOriginValidation(this IApplicationBuilder app, string policyName = "default")
    {
        return app.Use(async (context, next) =>
        {
            var origin = context.Request.Headers.Origin.ToString();
            if (!string.IsNullOrEmpty(origin))
            {
                var policy = await context.RequestServices.GetRequiredService<ICorsPolicyProvider>()
                    .GetPolicyAsync(context, policyName);
                if (policy != null && !policy.IsOriginAllowed(origin))
                {
                    context.Response.StatusCode = StatusCodes.Status403Forbidden;
                    return;
                }
            }
            await next();
        });
    }
}
