using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Orchestrator cho các thao tác Search Console (Google + Bing), tách khỏi Controller.
/// </summary>
public interface ISearchConsoleActionService
{
    // ─── 1. Kiểm tra URL qua API ───

    /// <summary>
    /// Kiểm tra trạng thái index của URL.
    /// </summary>
    Task<SearchInspectNowResult> InspectNowAsync(string url, CancellationToken cancellationToken = default);

    // ─── 2. Gửi sitemap ───

    /// <summary>
    /// Gửi sitemap.
    /// </summary>
    Task<BaseResult> SubmitSitemapNowAsync(CancellationToken cancellationToken = default);

    // ─── 3. Kiểm tra kết nối ───

    /// <summary>
    /// Kiểm tra kết nối.
    /// </summary>
    Task<BaseResult> TestConnectionAsync(CancellationToken cancellationToken = default);
}
