/*
 * Runs before the MCP endpoints for every request. It creates one id and stores it in
 * TraceIdentifier, in the request items and in the X-Request-Id header, then caps the body size.
 * It reads the enable flag and the IP whitelist settings from config on each request, so changes
 * apply without a restart. When MCP is off it answers 503 MCP_DISABLED; when the whitelist is on
 * and the client IP is not allowed it answers 403 IP_NOT_ALLOWED; otherwise it passes control on.
 * WriteJson is also used by the rate limit middleware, which passes TraceIdentifier as the id.
 */
using System.Net;
using System.Text;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.Networking;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Mcp.Middleware;

/// <summary>
/// Cổng vận hành của MCP: gắn RequestId cho request, giới hạn kích thước body, kiểm cờ bật/tắt
/// <c>ContentStore.McpEnabled</c> và whitelist IP <c>ContentStore.McpAllowedIps</c> trước khi chuyển tiếp.
/// </summary>
public sealed class McpGateMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<McpGateMiddleware> _logger;

    /// <summary>
    /// Shared by all requests this middleware instance handles; remembers the last invalid-entry
    /// text that was logged.
    /// </summary>
    private string? _lastInvalidAllowlist;

    public McpGateMiddleware(RequestDelegate next, ILogger<McpGateMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context, IAppConfigService config)
    {
        // Cùng một RequestId cho cả gate/rate-limit lẫn các filter phía trong.
        var requestId = Guid.NewGuid().ToString("N");
        // Setting TraceIdentifier lets later code, such as the rate limiter's 429 reply, report
        // the same id.
        context.TraceIdentifier = requestId;
        context.Items["ContentStore.RequestId"] = requestId;
        context.Response.Headers["X-Request-Id"] = requestId;

        using var scope = _logger.BeginScope(new Dictionary<string, object?>
        {
            ["RequestId"] = requestId
        });

        // Giới hạn body request của MCP ở 512 KB.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } sizeFeature)
        {
            // 524288 bytes is 512 × 1024, i.e. 512 KB; the limit is set only while the feature is
            // still writable.
            sizeFeature.MaxRequestBodySize = 524288;
        }

        // The default "false" keeps MCP closed when the key is missing.
        var enabled = IsTrue(await config.GetConfigValueAsync("ContentStore.McpEnabled", "false"));
        if (!enabled)
        {
            _logger.LogInformation("MCP đang tắt — từ chối {Method} {Path} từ {Ip}",
                context.Request.Method, context.Request.Path, context.Connection.RemoteIpAddress);

            await WriteJson(context, (int)HttpStatusCode.ServiceUnavailable,
                "MCP_DISABLED",
                "Endpoint MCP đang tắt (AppConfig ContentStore.McpEnabled = false). REST và OAuth vẫn hoạt động.",
                requestId);
            return;
        }

        // The default "true" means the IP check applies unless it is explicitly turned off.
        var ipGate = IsTrue(await config.GetConfigValueAsync("ContentStore.McpIpWhitelistEnabled", "true"));
        if (ipGate)
        {
            var allowlistConfig = await config.GetConfigValueAsync("ContentStore.McpAllowedIps", string.Empty);
            var allowlist = new McpIpAllowlist(allowlistConfig);

            // Cấu hình hỏng chỉ ghi log lại khi danh sách mục lỗi thay đổi, không ghi mỗi request.
            if (allowlist.Invalid.Count > 0)
            {
                var invalid = string.Join(", ", allowlist.Invalid);
                // The invalid entries are compared as one joined string, so the same set is logged
                // once and a changed set is logged again.
                if (invalid != _lastInvalidAllowlist)
                {
                    _lastInvalidAllowlist = invalid;
                    _logger.LogError("ContentStore.McpAllowedIps có mục không đọc được: {Invalid}", invalid);
                }
            }

            var ip = ClientIpResolver.Resolve(context);
            if (!allowlist.IsAllowed(ip))
            {
                _logger.LogWarning("MCP chặn IP {Ip} không trong whitelist ({Count} luật)", ip, allowlist.Count);
                await WriteJson(context, (int)HttpStatusCode.Forbidden, "IP_NOT_ALLOWED",
                    "IP nguồn không nằm trong danh sách được phép gọi MCP.", requestId);
                return;
            }
        }

        await _next(context);
    }

    /// <summary>
    /// Accepts "true" in any case or "1", after trimming; "yes", empty or null give false.
    /// </summary>
    private static bool IsTrue(string? value) => string.Equals(value?.Trim(), "true", StringComparison.OrdinalIgnoreCase) || value?.Trim() == "1";

    /// <summary>
    /// Status and content type are set before the body is written, so this must run before the
    /// response has started.
    /// </summary>
    internal static async Task WriteJson(HttpContext context, int status, string errorCode, string message, string requestId)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";

        var json = JsonConvert.SerializeObject(new
        {
            errorCode,
            message,
            requestId
        });
        await context.Response.WriteAsync(json, Encoding.UTF8);
    }
}
