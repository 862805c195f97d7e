using System.Threading;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Đồng bộ danh sách URL từ sitemap.
/// </summary>
public interface ISearchInventoryService
{
    /// <summary>
    /// Tải sitemap ở sitemapUrl và cập nhật danh sách URL.
    /// </summary>
    Task<SearchInventorySyncResult> SyncAsync(
        string? sitemapUrl,
        CancellationToken cancellationToken = default);
}
