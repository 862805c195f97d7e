using System.Threading;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Cung cấp access token ngắn hạn cho Google Search Console API (OAuth).
/// </summary>
public interface ISearchConsoleTokenProvider
{
    /// <summary>
    /// Returns a short-lived OAuth access token for the Google Search Console API. The overload
    /// below requests a token for a specific scope.
    /// </summary>
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Lấy token có scope cụ thể.
    /// </summary>
    Task<string> GetAccessTokenAsync(string scope, CancellationToken cancellationToken = default);
}
