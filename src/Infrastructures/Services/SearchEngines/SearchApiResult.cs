/*
 * Carries the outcome of one search-engine API call. Ok sets Data and a status code. Fail sets an
 * error message and an optional status and duration. Blocked marks a call stopped before it ran,
 * so its status stays null and its duration zero.
 */
namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
/// <summary>
/// Wrapper kết quả chung cho mọi call API — tách "thành công nghiệp vụ" khỏi exception thuần.
/// </summary>
public sealed class SearchApiResult<T> where T : class
{
    public bool IsSuccess { get; set; }
    public T? Data { get; set; }
    public int? HttpStatusCode { get; set; }
    public string? ErrorMessage { get; set; }
    public long DurationMs { get; set; }
    public bool WasBlocked { get; set; } // guard kill-switch

    public static SearchApiResult<T> Ok(T data, int statusCode, long durationMs) => new()
    {
        IsSuccess = true,
        Data = data,
        HttpStatusCode = statusCode,
        DurationMs = durationMs
    };

    /// <summary>
    /// Data stays null here, so callers must check IsSuccess before reading it.
    /// </summary>
    public static SearchApiResult<T> Fail(string message, int? statusCode = null, long durationMs = 0) => new()
    {
        IsSuccess = false,
        ErrorMessage = message,
        HttpStatusCode = statusCode,
        DurationMs = durationMs
    };

    public static SearchApiResult<T> Blocked(string reason) => new()
    {
        IsSuccess = false,
        WasBlocked = true,
        ErrorMessage = reason
    };
}
