/*
 * Builds API-call log entities and counts how many were recorded today for one engine and action.
 * Add only stages the entity on the shared context, so the caller must save the context to persist
 * it. CountTodayAsync queries the database and therefore sees only saved entries.
 */
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Ghi nhật ký cuộc gọi API vào bảng <c>search_engine_api_log</c>.
/// </summary>
public class SearchApiLogger : ISearchApiLogger
{
    /// <summary>
    /// Độ dài tối đa của tóm tắt request/response. Cần đủ lớn để lần sau biết tại sao Google từ chối,
    /// nhưng không để nguyên cả bảng kết quả vào một cột.
    /// </summary>
    public const int MaxSummaryLength = 8_192;

    private readonly LadaDbContext _context;

    public SearchApiLogger(LadaDbContext context)
    {
        _context = context;
    }

    /// <inheritdoc />
    public SearchEngineApiLog Add(
        SearchEngine engine,
        string action,
        string endpoint,
        bool isSuccess,
        int? httpStatusCode = null,
        string? url = null,
        string? errorMessage = null,
        long durationMs = 0,
        string? requestSummary = null,
        string? responseSummary = null)
    {
        var now = DateTimeHelper.CurrentTime();

        // Endpoint gets an empty string when null, while the other text fields stay null; each
        // field is cut to its own limit.
        var log = new SearchEngineApiLog
        {
            Id = Guid.NewGuid(),
            Engine = engine,
            Action = action,
            Endpoint = Truncate(endpoint, 500) ?? string.Empty,
            Url = Truncate(url, 512),
            IsSuccess = isSuccess,
            HttpStatusCode = httpStatusCode,
            ErrorMessage = Truncate(errorMessage, 1024),
            DurationMs = durationMs,
            RequestSummary = Truncate(requestSummary, MaxSummaryLength),
            ResponseSummary = Truncate(responseSummary, MaxSummaryLength),
            CreatedTime = now,
            UpdatedTime = now,
            CreatedByUserName = "SYSTEM",
            UpdatedByUserName = "SYSTEM",
        };

        // Nothing is written here; the entity waits for the caller's SaveChangesAsync.
        _context.Set<SearchEngineApiLog>().Add(log);
        return log;
    }

    /// <inheritdoc />
    public async Task<int> CountTodayAsync(SearchEngine engine, string action, CancellationToken cancellationToken = default)
    {
        // The day boundary comes from the same DateTimeHelper clock that stamps CreatedTime in
        // Add, so new entries fall inside today's count.
        var startOfDay = DateTimeHelper.StartOfDay(DateTimeHelper.CurrentTime());

        // Successful and failed entries both count, including logged quota rejections, so the
        // total follows calls made rather than calls that succeeded.
        return await _context.Set<SearchEngineApiLog>()
            .CountAsync(x => !x.IsDeleted
                && x.Engine == engine
                && x.Action == action
                && x.CreatedTime >= startOfDay, cancellationToken);
    }

    /// <summary>
    /// Null and empty values pass through unchanged; a 600-character endpoint keeps its first 500
    /// characters.
    /// </summary>
    private static string? Truncate(string? value, int max)
        => string.IsNullOrEmpty(value) || value.Length <= max ? value : value[..max];
}
