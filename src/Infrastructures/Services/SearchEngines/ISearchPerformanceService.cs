using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Service đọc dữ liệu hiệu suất tìm kiếm của từng engine.
/// </summary>
public interface ISearchPerformanceService
{
    /// <summary>
    /// Tổng hợp hiệu suất riêng cho 1 engine theo khoảng ngày gần nhất.
    /// </summary>
    Task<SearchPerformanceSummaryModel> GetSummaryAsync(
        SearchEngine engine,
        int days,
        CancellationToken cancellationToken = default);

    /// <summary>Top trang (URL) của 1 engine.</summary>
    Task<List<SearchPerformanceRowItem>> GetTopPagesAsync(
        SearchEngine engine,
        int days,
        int take,
        CancellationToken cancellationToken = default);

    /// <summary>Top từ khoá của 1 engine.</summary>
    Task<List<SearchPerformanceRowItem>> GetTopQueriesAsync(
        SearchEngine engine,
        int days,
        int take,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Các từ khoá theo 1 URL.
    /// </summary>
    Task<List<SearchPerformanceRowItem>> GetQueriesForPageAsync(
        SearchEngine engine,
        string url,
        int days,
        int take,
        CancellationToken cancellationToken = default);
}
