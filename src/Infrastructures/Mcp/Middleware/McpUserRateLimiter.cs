using System.Collections.Concurrent;
using System.Threading.RateLimiting;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Mcp.Auth;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Middleware;

/// <summary>
/// Limiter phía app cho MCP, khoá theo tài khoản (<c>user:{Id}</c>) với cửa sổ cố định một phút.
///
/// <para>Limiter là <b>per-process</b>: nhiều tiến trình chạy song song thì mỗi tiến trình đếm riêng.</para>
/// </summary>
public sealed class McpUserRateLimiter
{
    /// <summary>
    /// Một limiter phân vùng cho mỗi giá trị giới hạn, để đổi cấu hình giới hạn có hiệu lực ngay mà không tạo lại limiter cũ.
    /// </summary>
    private readonly ConcurrentDictionary<int, PartitionedRateLimiter<string>> _byLimit = new();

    /// <summary>
    /// Each distinct limit value adds a dictionary entry that is never removed. Each change of the
    /// configured limit leaves the old limiter in memory, and its counters are not carried over.
    /// </summary>
    public RateLimitLease Acquire(string partitionKey, int permitLimitPerMinute)
    {
        var limiter = _byLimit.GetOrAdd(permitLimitPerMinute, static limit => PartitionedRateLimiter.Create<string, string>(
            key => RateLimitPartition.GetFixedWindowLimiter(key, _ => new FixedWindowRateLimiterOptions
            {
                PermitLimit = limit,
                Window = TimeSpan.FromMinutes(1),
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
                // 0 = từ chối ngay, client retry theo Retry-After.
                QueueLimit = 0,
                AutoReplenishment = true
            })));

        // The lease must be disposed by the caller. With QueueLimit 0 an over-limit call gets a
        // failed lease at once instead of waiting.
        return limiter.AttemptAcquire(partitionKey, 1);
    }
}

/// <summary>
/// Áp trần lời gọi mỗi tài khoản cho MCP.
///
/// Ngưỡng đọc từ AppConfig <c>ContentStore.McpRateLimitPerMinute</c> mỗi request; vượt trần trả <c>429 + Retry-After</c>.
/// </summary>
public sealed class McpUserRateLimitMiddleware
{
    private const int DefaultLimit = 60;

    private readonly RequestDelegate _next;
    private readonly ILogger<McpUserRateLimitMiddleware> _logger;

    public McpUserRateLimitMiddleware(RequestDelegate next, ILogger<McpUserRateLimitMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, IAppConfigService config, McpUserRateLimiter limiter)
    {
        // Unauthenticated requests and tokens without a user id pass through unthrottled.
        // Authorization further down decides whether they are rejected.
        if (context.User?.Identity?.IsAuthenticated != true)
        {
            await _next(context);
            return;
        }

        var userId = McpPrincipal.GetUserId(context.User);
        if (userId == null)
        {
            await _next(context);
            return;
        }

        var configured = await config.GetConfigValueAsync("ContentStore.McpRateLimitPerMinute", DefaultLimit.ToString());
        // Zero, negative or non-numeric values fall back to 60 per minute.
        var limitPerMinute = int.TryParse(configured?.Trim(), out var parsed) && parsed > 0 ? parsed : DefaultLimit;

        // The partition key is per account, so different clients using the same account share one
        // budget.
        using var lease = limiter.Acquire($"user:{userId.Value}", limitPerMinute);
        if (lease.IsAcquired)
        {
            await _next(context);
            return;
        }

        // Fractional seconds are rounded up, for example 12.3 s becomes 13. If the lease carries
        // no RetryAfter metadata, the header uses DefaultLimit, read as seconds.
        var retryAfterSeconds = lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter)
            ? (int)Math.Ceiling(retryAfter.TotalSeconds)
            : DefaultLimit;
        context.Response.Headers.RetryAfter = retryAfterSeconds.ToString();

        _logger.LogWarning("MCP rate limit {Limit}/phút vượt | UserId: {UserId} | Client: {Client}",
            limitPerMinute, userId, McpPrincipal.GetClient(context.User));

        await McpGateMiddleware.WriteJson(context, StatusCodes.Status429TooManyRequests,
            "RATE_LIMITED",
            $"Quá {limitPerMinute} lời gọi trong một phút cho tài khoản này — thử lại sau {retryAfterSeconds} giây.",
            context.TraceIdentifier);
    }
}
