using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Service ghi nhật ký thao tác gọi API tìm kiếm vào <see cref="SearchEngineApiLog"/>.
/// </summary>
public interface ISearchApiLogger
{
    /// <summary>
    /// Tạo entity log từ kết quả 1 lần gọi API.
    /// </summary>
    /// <param name="engine">Hệ công cụ tìm kiếm (Google/Bing).</param>
    /// <param name="action">Thao tác.</param>
    /// <param name="endpoint">Endpoint/URL được gọi.</param>
    /// <param name="isSuccess">Thành công hay thất bại.</param>
    /// <param name="httpStatusCode">HTTP status code (nếu có).</param>
    /// <param name="url">URL liên quan (nếu có).</param>
    /// <param name="errorMessage">Thông điệp lỗi.</param>
    /// <param name="durationMs">Thời gian thực hiện (ms).</param>
    /// <param name="requestSummary">Tóm tắt request (nếu cần).</param>
    /// <param name="responseSummary">Tóm tắt response (nếu cần).</param>
    SearchEngineApiLog Add(
        SearchEngine engine,
        string action,
        string endpoint,
        bool isSuccess,
        int? httpStatusCode = null,
        string? url = null,
        string? errorMessage = null,
        long durationMs = 0,
        string? requestSummary = null,
        string? responseSummary = null);

    /// <summary>
    /// Đếm số lần gọi action theo engine trong ngày.
    /// </summary>
    Task<int> CountTodayAsync(SearchEngine engine, string action, CancellationToken cancellationToken = default);
}
