using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Service kéo dữ liệu Search Analytics của site
/// qua Google Search Console API (OAuth) và Bing Webmaster API (ApiKey).
/// </summary>
public interface ISearchAnalyticsService
{
    /// <summary>
    /// Kéo dữ liệu trong khoảng ngày và lưu lại.
    /// </summary>
    Task<SearchAnalyticsPullResult> PullRangeAsync(
        SearchEngine engine,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Ngày cơ sở mới nhất đã lưu cho engine, null nếu chưa pull lần nào.
    /// </summary>
    Task<DateOnly?> GetNgayCoSoMoiNhatAsync(SearchEngine engine, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ngày cơ sở xưa nhất đã lưu cho engine, null nếu rỗng.
    /// </summary>
    Task<DateOnly?> GetNgayCoSoSomNhatAsync(SearchEngine engine, CancellationToken cancellationToken = default);
}
