using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Kết nối search console API (Inspect + Sitemap).
/// </summary>
public interface ISearchConsoleClient
{
    /// <summary>
    /// Identifies the engine this client serves. Implementations for Google and Bing both use this
    /// contract for inspection, sitemap and connection checks.
    /// </summary>
    SearchEngine Engine { get; }

    /// <summary>
    /// Kiểm tra URL (URL Inspection API).
    /// </summary>
    Task<SearchApiResult<UrlInspectionResult>> InspectAsync(
        string url,
        CancellationToken cancellationToken = default);

    /// <summary>Kiểm tra trạng thái sitemap.</summary>
    Task<SearchApiResult<SitemapStatusResult>> GetSitemapAsync(
        string sitemapUrl,
        CancellationToken cancellationToken = default);

    /// <summary>Gửi sitemap.</summary>
    Task<SearchApiResult<string>> SubmitSitemapAsync(
        string sitemapUrl,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Kiểm tra kết nối (credential).
    /// </summary>
    Task<BaseResult> TestConnectionAsync(CancellationToken cancellationToken = default);
}
