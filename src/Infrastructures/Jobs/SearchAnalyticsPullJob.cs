/*
 * Reads the search settings and, if reading is allowed, pulls Google Search Analytics for a
 * trailing window ending yesterday in a single PullRangeAsync call, then turns the pull result
 * into a BaseResult. Blocked and quota-exceeded outcomes are returned as Success, and only
 * HasError gives Error. The flags are checked in the order blocked, quota, error, so a result
 * carrying several flags reports the first one. A full pull yields a message with row counts, a
 * note on how many days had figures and, if any paging hit its limit, a truncation warning.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
///     Kéo số liệu Search Analytics (click, hiển thị, CTR, vị trí) từ GSC vào bảng lịch sử,
///     theo cửa sổ [SearchSettings.AnalyticsWindowDays] ngày kết thúc ở hôm qua.
/// </summary>
public class SearchAnalyticsPullJob
{
    private readonly ISearchAnalyticsService _analyticsService;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<SearchAnalyticsPullJob> _logger;

    public SearchAnalyticsPullJob(ISearchAnalyticsService analyticsService,
        ISearchSettingsReader settingsReader, ILogger<SearchAnalyticsPullJob> logger)
    {
        _analyticsService = analyticsService;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    public async Task<BaseResult> Execute()
    {
        var settings = await _settingsReader.ReadAsync();
        if (!settings.CanRead)
        {
            _logger.LogInformation("search-analytics-pull: không kéo gì. {Reason}", settings.BlockReason);
            return new BaseResult
            {
                Result = Result.Success,
                Message = "Chưa kéo số liệu: " + settings.BlockReason
            };
        }

        // For example, with AnalyticsWindowDays 7 and today the 10th, the window is the 3rd to the
        // 9th, both ends included.
        var (startDate, endDate) = TinhCuaSo(settings.AnalyticsWindowDays);
        var result = await _analyticsService.PullRangeAsync(SearchEngine.Google, startDate, endDate);

        // A blocked pull is not a failure, so it returns Success without logging a warning.
        if (result.WasBlocked)
        {
            return new BaseResult
            {
                Result = Result.Success,
                Message = "Chưa kéo số liệu: " + result.Message
            };
        }

        // Also returned as Success, because the window moves with today and a later run covers
        // most of these days again.
        if (result.QuotaExceeded)
        {
            _logger.LogWarning("search-analytics-pull: dung vi het han muc. {Message}", result.Message);
            return new BaseResult
            {
                Result = Result.Success,
                Message = "Dừng vì hết hạn mức Google: " + result.Message +
                          " Lượt chạy ngày mai sẽ kéo lại."
            };
        }

        if (result.HasError)
        {
            _logger.LogWarning(
                "search-analytics-pull: lỗi khi kéo {Start:yyyy-MM-dd}..{End:yyyy-MM-dd}: {Message}",
                startDate, endDate, result.Message);
            return new BaseResult
            {
                Result = Result.Error,
                Message = "Kéo số liệu thất bại: " + result.Message
            };
        }

        var moTa = $"Đã kéo {startDate:dd/MM/yyyy}–{endDate:dd/MM/yyyy}: {result.RowsReturned} dòng " +
                   $"({result.RowsInserted} mới, {result.RowsUpdated} ghi đè), {result.ApiCalls} lời gọi. " +
                   MoTaSoNgay(result) +
                   (result.Truncated
                       ? " CẢNH BÁO: có mức chạm trần phân trang — dữ liệu khoảng này BỊ CẮT CỤT."
                       : string.Empty);

        _logger.LogInformation("search-analytics-pull: {Message}", moTa);

        return new BaseResult
        {
            Result = Result.Success,
            Message = moTa
        };
    }

    /// <summary>
    ///     Cửa sổ kéo: từ hôm nay lùi <paramref name="windowDays"/> ngày (giới hạn 1–90) tới hôm qua.
    /// </summary>
    public static (DateOnly StartDate, DateOnly EndDate) TinhCuaSo(int windowDays)
    {
        var today = DateOnly.FromDateTime(DateTimeHelper.CurrentTime().Date);
        // Values below 1 become 1, so only yesterday is pulled; values above 90 become 90.
        var days = Math.Clamp(windowDays, 1, 90);

        // The start is today minus days and the end is yesterday, so the range holds exactly days
        // dates.
        return (today.AddDays(-days), today.AddDays(-1));
    }

    /// <summary>
    /// SiteDays wins if positive; otherwise zero rows means Google had no finished days, while rows
    /// with no site days points to dates that could not be read.
    /// </summary>
    private static string MoTaSoNgay(SearchAnalyticsPullResult result)
    {
        if (result.SiteDays > 0)
        {
            return $"{result.SiteDays} ngày có số.";
        }

        if (result.RowsReturned <= 0)
        {
            return "Google chưa chốt số cho ngày nào trong cửa sổ này (bình thường nếu website mới, hoặc nếu cửa sổ quá hẹp so với độ trễ chốt số ~3 ngày).";
        }

        return "0 ngày ở mức toàn site — bất thường, Google trả dòng nhưng không dòng nào đọc được ngày.";
    }
}
