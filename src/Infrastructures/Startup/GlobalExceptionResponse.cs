/*
 * Produces the error response used by the production exception handler. It logs the failure with a
 * request id and, while headers are still unsent, replaces the response with a 500 problem+json
 * body carrying that id.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Soldevel.BackEnd.Infrastructures.Startup;

public static class GlobalExceptionResponse
{
    public const string ErrorCode = "INTERNAL_ERROR";
    public const string ContentType = "application/problem+json";
    public const string Detail = "Máy chủ gặp lỗi khi xử lý yêu cầu. Vui lòng thử lại; nếu vẫn lỗi, gửi mã tra cứu (traceId) cho quản trị viên.";
    public const string RequestIdHeader = "X-Request-Id";

    public static async Task WriteAsync(HttpContext context, Exception? error, ILogger logger)
    {
        // When the host supplied no trace identifier, the id falls back to a fresh 32-hex-digit
        // GUID. The same value goes to the log, the response header and the body, so a user's
        // report can be matched to the log entry.
        var requestId = string.IsNullOrWhiteSpace(context.TraceIdentifier)
            ? Guid.NewGuid().ToString("N")
            : context.TraceIdentifier;

        logger.LogError(error, "Lỗi chưa xử lý | RequestId: {RequestId} | {Method} {Path}",
            requestId,
            context.Request.Method,
            context.Request.Path.Value ?? string.Empty);

        // Once headers are sent the status can no longer change, so only the log entry remains.
        if (context.Response.HasStarted)
        {
            return;
        }

        context.Response.Clear();
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        context.Response.ContentType = ContentType;
        context.Response.Headers[RequestIdHeader] = requestId;

        var payload = new
        {
            type = "about:blank",
            title = "Lỗi máy chủ",
            status = StatusCodes.Status500InternalServerError,
            detail = Detail,
            code = ErrorCode,
            requestId
        };

        await context.Response.WriteAsync(JsonSerializer.Serialize(payload));
    }

    public static Task WriteAsync(HttpContext context, ILogger logger)
    {
        var exceptionHandler = context.Features.Get<IExceptionHandlerFeature>();
        return WriteAsync(context, exceptionHandler?.Error, logger);
    }
}
