/*
 * Configures ASP.NET Core rate limiting from the RateLimiting configuration section. Every request
 * first meets a global fixed-window limiter partitioned by RateLimitPartitionKey, with separate
 * per-minute budgets for user and IP partitions. Endpoints that opt into a named policy are also
 * counted per client IP by FixedWindowPerIp. OPTIONS requests, the social chat webhook prefix and
 * MCP paths skip the global limiter. A rejection gets a 429 JSON body, Retry-After and
 * X-RateLimit-Policy headers and a warning log, with the policy label chosen by ResolvePolicyName.
 */
using Soldevel.BackEnd.Infrastructures.AppSettings;
using Soldevel.BackEnd.Infrastructures.Mcp;
using Soldevel.BackEnd.Infrastructures.Networking;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.RateLimiting;

namespace Soldevel.BackEnd.Infrastructures.Startup;

public static class RateLimitingRegister
{
    public const string AnonymousPolicy = "anonymous";
    public const string LoginPolicy = "login";
    public const string SocialChatWebhookPolicy = "socialchat-webhook";
    public const string GlobalUserPolicyLabel = "global-user";
    public const string GlobalIpPolicyLabel = "global-ip";

    public static void RegisterRateLimiting(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section falls back to RateLimitingSettings defaults. The one instance is both
        // registered as a singleton and captured by the limiter lambdas, so its values stay fixed
        // for the process lifetime.
        var settings = configuration.GetSection("RateLimiting").Get<RateLimitingSettings>()
            ?? new RateLimitingSettings();

        services.AddSingleton(settings);

        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;

            // Named policies apply only to endpoints that reference them through
            // EnableRateLimiting. The webhook and MCP policies use a hard-coded 600 requests per
            // IP per minute instead of configuration.
            options.AddPolicy(LoginPolicy, context => FixedWindowPerIp(context, settings.LoginPerIpPerMinute));
            options.AddPolicy(AnonymousPolicy, context => FixedWindowPerIp(context, settings.AnonymousPerIpPerMinute));
            options.AddPolicy(
                SocialChatWebhookPolicy,
                context => FixedWindowPerIp(context, 600)
            );
            options.AddPolicy(
                "McpIpPolicy",
                context => FixedWindowPerIp(context, 600)
            );

            // The partition is chosen per request. The limiter for each key is created on first
            // use and then reused, so counting is per key per one-minute window.
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                var partition = RateLimitPartitionKey.Resolve(context);

                // Exempt requests get a no-op limiter under the same key, so they never consume
                // permits from that partition's window.
                if (HttpMethods.IsOptions(context.Request.Method))
                {
                    return RateLimitPartition.GetNoLimiter(partition.Key);
                }

                var path = context.Request.Path.Value ?? string.Empty;

                // Webhook không áp dụng giới hạn toàn cục.
                if (path.StartsWith("/api/socialchat/webhook/", StringComparison.OrdinalIgnoreCase))
                {
                    return RateLimitPartition.GetNoLimiter(partition.Key);
                }

                // GetService returns null when no registry is registered, and then no path counts
                // as MCP.
                var mcpSurface = context.RequestServices.GetService<McpSurfaceRegistry>();
                if (mcpSurface?.IsMcpPath(context.Request.Path) == true)
                {
                    return RateLimitPartition.GetNoLimiter(partition.Key);
                }

                // For example, with GlobalPerUserPerMinute at 300, a signed-in user's 301st
                // request within one window is rejected at once, because QueueLimit 0 allows no
                // waiting.
                var permitLimit = partition.IsUser
                    ? settings.GlobalPerUserPerMinute
                    : settings.GlobalPerIpPerMinute;

                return RateLimitPartition.GetFixedWindowLimiter(
                    partition.Key,
                    _ => new FixedWindowRateLimiterOptions
                    {
                        PermitLimit = permitLimit,
                        Window = TimeSpan.FromMinutes(1),
                        QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                        QueueLimit = 0
                    });
            });

            options.OnRejected = async (context, cancellationToken) =>
            {
                // This handler runs in place of the endpoint once the 429 status is set. It writes
                // CORS headers directly so browser clients can read the rejection: it echoes the
                // request's Origin with credentials allowed, or uses a wildcard when no Origin was
                // sent.
                var httpContext = context.HttpContext;

                // Add CORS headers to the response
                var origin = httpContext.Request.Headers["Origin"].FirstOrDefault();
                if (!string.IsNullOrEmpty(origin))
                {
                    httpContext.Response.Headers["Access-Control-Allow-Origin"] = origin;
                    httpContext.Response.Headers["Access-Control-Allow-Headers"] = "*";
                    httpContext.Response.Headers["Access-Control-Allow-Methods"] = "*";
                    httpContext.Response.Headers["Access-Control-Allow-Credentials"] = "true";
                }
                else
                {
                    httpContext.Response.Headers["Access-Control-Allow-Origin"] = "*";
                }
                httpContext.Response.Headers["Access-Control-Expose-Headers"] = "Retry-After, X-RateLimit-Policy";

                var loggerFactory = httpContext.RequestServices.GetRequiredService<ILoggerFactory>();
                var logger = loggerFactory.CreateLogger("RateLimiting.Violation");

                var partition = RateLimitPartitionKey.Resolve(httpContext);
                var clientIp = ClientIpResolver.ResolveKey(httpContext);
                var endpoint = httpContext.Request.Path.Value ?? "unknown";
                var method = httpContext.Request.Method;
                var userAgent = httpContext.Request.Headers.UserAgent.FirstOrDefault() ?? "unknown";
                var referer = httpContext.Request.Headers.Referer.FirstOrDefault() ?? "none";
                var contentType = httpContext.Request.ContentType ?? "none";
                var timestamp = DateTimeOffset.Now;
                // Fixed-window leases report the time left in the current window, and 60 seconds
                // is assumed when no metadata is present. For example, 12.7 seconds left gives a
                // Retry-After header of 12 and a body value of 12.7.
                double retryAfterSeconds = context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter)
                    ? retryAfter.TotalSeconds
                    : 60;

                var policyName = ResolvePolicyName(httpContext, partition);

                logger.LogWarning(
                    "🚨 RATE LIMIT VIOLATED | Partition: {Partition} | IP: {ClientIP} | Endpoint: {Method} {Endpoint} | Policy: {Policy} | UserAgent: {UserAgent} | Referer: {Referer} | ContentType: {ContentType} | Time: {Timestamp} | RetryAfter: {RetryAfterSeconds}s",
                    partition.Key,
                    clientIp,
                    method,
                    endpoint,
                    policyName,
                    userAgent,
                    referer,
                    contentType,
                    timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz"),
                    retryAfterSeconds);

                httpContext.Response.Headers["Retry-After"] = ((int)retryAfterSeconds).ToString();
                httpContext.Response.Headers["X-RateLimit-Policy"] = policyName;
                httpContext.Response.ContentType = "application/json";

                var response = new
                {
                    error = "Quá nhiều yêu cầu",
                    message = $"Bạn đã gửi quá nhiều yêu cầu. Vui lòng thử lại sau {(int)retryAfterSeconds} giây.",
                    retryAfterSeconds = retryAfterSeconds,
                    limitPolicy = policyName
                };

                await httpContext.Response.WriteAsJsonAsync(response, cancellationToken);
            };
        });
    }

    /// <summary>
    /// Returns the policy name from an EnableRateLimiting attribute on the matched endpoint when
    /// one is set. Otherwise it labels by partition kind: global-ip for non-user partitions and
    /// global-user for user partitions.
    /// </summary>
    public static string ResolvePolicyName(HttpContext httpContext, RateLimitPartitionKey.Partition partition)
    {
        var policyAttribute = httpContext.GetEndpoint()?.Metadata.GetMetadata<EnableRateLimitingAttribute>();
        if (!string.IsNullOrEmpty(policyAttribute?.PolicyName))
        {
            return policyAttribute.PolicyName!;
        }

        if (!partition.IsUser)
        {
            return GlobalIpPolicyLabel;
        }

        return GlobalUserPolicyLabel;
    }

    /// <summary>
    /// Each resolved client IP key gets its own one-minute window of permitLimit requests with no
    /// queue, while OPTIONS requests get a no-op limiter under the same key. For example, with a
    /// login limit of 5, a sixth login from one address within the window gets 429 until the window
    /// resets.
    /// </summary>
    private static RateLimitPartition<string> FixedWindowPerIp(HttpContext context, int permitLimit)
    {
        var clientKey = ClientIpResolver.ResolveKey(context);
        if (HttpMethods.IsOptions(context.Request.Method))
        {
            return RateLimitPartition.GetNoLimiter(clientKey);
        }

        return RateLimitPartition.GetFixedWindowLimiter(
            clientKey,
            _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = permitLimit,
                Window = TimeSpan.FromMinutes(1),
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                QueueLimit = 0
            });
    }
}
