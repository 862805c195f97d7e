using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
///     Kéo bù số liệu Search Analytics của những ngày đã qua.
///
///     Kéo ngược từ hôm qua (hoặc từ ngày sớm nhất đã có trong bảng) về một mốc cách hôm nay [SearchSettings.AnalyticsBackfillMonths] tháng
///     (giới hạn 1–24), tách thành nhiều lô [ChunkDays] ngày. Dừng khi hai lô liền nhau không có
///     dòng nào, khi bị chặn, khi hết hạn mức Google hoặc khi có lỗi.
/// </summary>
public class SearchAnalyticsBackfillJob
{
    private readonly ISearchAnalyticsService _analyticsService;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<SearchAnalyticsBackfillJob> _logger;

    public SearchAnalyticsBackfillJob(ISearchAnalyticsService analyticsService,
        ISearchSettingsReader settingsReader, ILogger<SearchAnalyticsBackfillJob> logger)
    {
        _analyticsService = analyticsService;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    /// <summary>Mỗi lô bao nhiêu ngày.</summary>
    public const int ChunkDays = 30;

    /// <summary>
    ///     Chặn cứng số lô mỗi lượt: 40 × 30 ngày là 1200 ngày tức hơn ba năm — lớn hơn khoảng kéo
    ///     tối đa, chỉ để vòng lặp không chạy mãi.
    /// </summary>
    private const int MaxChunks = 40;

    /// <summary>
    /// Walks backwards from yesterday, or from the earliest date already stored, in 30-day chunks until it reaches the earliest wanted date,
    /// hits MaxChunks, sees two empty chunks in a row, or a chunk is blocked, out of quota or
    /// fails. Totals cover every chunk that ran, including the one that stopped the run.
    /// </summary>
    public async Task<BaseResult> Execute()
    {
        var settings = await _settingsReader.ReadAsync();
        if (!settings.CanRead)
        {
            _logger.LogInformation("search-analytics-backfill: không kéo gì. {Reason}", settings.BlockReason);
            return new BaseResult
            {
                Result = Result.Success,
                Message = "Chưa kéo bù lịch sử: " + settings.BlockReason
            };
        }

        // Dates are whole days taken from DateTimeHelper.CurrentTime, so the range depends on that
        // helper's clock and time zone.
        var today = DateOnly.FromDateTime(DateTimeHelper.CurrentTime().Date);
        // Kéo tới HÔM QUA, không tới hôm nay: ngày hiện tại luôn chưa xong.
        var denNgay = today.AddDays(-1);

        // Giới hạn cứng 1–24 tháng.
        var ngaySomNhatMongMuon = today.AddMonths(-Math.Clamp(settings.AnalyticsBackfillMonths, 1, 24));

        // Tiếp tục từ ngày sớm nhất đã có trong bảng, để lượt sau không kéo lại các lô đã có.
        var ngayDaCoSomNhat = await _analyticsService.GetNgayCoSoSomNhatAsync(SearchEngine.Google);
        if (ngayDaCoSomNhat != null && ngayDaCoSomNhat.Value < denNgay)
        {
            denNgay = ngayDaCoSomNhat.Value;
        }

        var tongResult = new SearchAnalyticsPullResult
        {
            StartDate = ngaySomNhatMongMuon,
            EndDate = denNgay
        };

        var soLo = 0;
        var soLoDaChay = 0;
        var loRong = 0;

        while (soLo < MaxChunks && denNgay >= ngaySomNhatMongMuon)
        {
            // Both ends are inclusive, so ChunkDays - 1 gives exactly 30 days: an end of 30 Jun
            // gives a start of 1 Jun.
            var tuNgay = denNgay.AddDays(-(ChunkDays - 1));
            // The last chunk is cut short at the earliest wanted date, so it never asks for days
            // before that bound.
            if (tuNgay < ngaySomNhatMongMuon)
            {
                tuNgay = ngaySomNhatMongMuon;
            }

            var result = await _analyticsService.PullRangeAsync(SearchEngine.Google, tuNgay, denNgay);

            tongResult.ApiCalls += result.ApiCalls;
            tongResult.RowsReturned += result.RowsReturned;
            tongResult.RowsFilteredOut += result.RowsFilteredOut;
            tongResult.RowsInserted += result.RowsInserted;
            tongResult.RowsUpdated += result.RowsUpdated;
            tongResult.Truncated |= result.Truncated;

            soLoDaChay++;

            // soLoDaChay - 1 leaves out the blocked chunk from the count in the message, although
            // its figures are already added to the totals.
            if (result.WasBlocked)
            {
                return new BaseResult
                {
                    Result = Result.Success,
                    Message = $"Dừng sau {soLoDaChay - 1} lô: {result.Message}"
                };
            }

            // Reported as Success because an exhausted quota is expected during a long backfill.
            // Running it again resumes from the earliest date already stored and goes further back.
            if (result.QuotaExceeded)
            {
                _logger.LogWarning(
                    "search-analytics-backfill: dung o lo {Start:yyyy-MM-dd}..{End:yyyy-MM-dd} vi het han muc.",
                    tuNgay, denNgay);
                return new BaseResult
                {
                    Result = Result.Success,
                    Message = $"Dừng sau {soLoDaChay} lô vì hết hạn mức Google: {result.Message} " +
                              "Chờ sang ngày rồi bấm lại để kéo tiếp."
                };
            }

            if (result.HasError)
            {
                _logger.LogWarning(
                    "search-analytics-backfill: dừng ở lô {Start:yyyy-MM-dd}..{End:yyyy-MM-dd}: {Message}",
                    tuNgay, denNgay, result.Message);
                // Error is the only failure result, so the scheduler sees that the run failed.
                // Chunks already written stay in the table.
                return new BaseResult
                {
                    Result = Result.Error,
                    Message = $"Kéo bù dừng ở lô {tuNgay:dd/MM/yyyy}–{denNgay:dd/MM/yyyy}: {result.Message}. " +
                              $"Đã kéo được {soLoDaChay - 1} lô trước đó; bấm lại để kéo tiếp."
                };
            }

            // Hai lô liền nhau rỗng là dừng.
            if (result.RowsReturned == 0)
            {
                // The counter resets whenever a chunk returns rows, so only back-to-back empty
                // chunks stop the run. One empty month between data is skipped over.
                loRong++;
                if (loRong >= 2)
                {
                    _logger.LogInformation(
                        "search-analytics-backfill: hai lô liền nhau không có dòng nào — dừng ở {Date:yyyy-MM-dd}.",
                        tuNgay);
                    break;
                }
            }
            else
            {
                loRong = 0;
            }

            // The next chunk ends the day before this one started, so chunks never overlap and
            // leave no gaps.
            denNgay = tuNgay.AddDays(-1);
            soLo++;
        }

        // Earliest and latest dates come from the table itself, not from this run, so the message
        // shows the whole stored range. It also reflects pulls made by other runs.
        var ngayCoSoSomNhat = await _analyticsService.GetNgayCoSoSomNhatAsync(SearchEngine.Google);
        var ngayCoSoMoiNhat = await _analyticsService.GetNgayCoSoMoiNhatAsync(SearchEngine.Google);

        var moTa = $"Đã kéo bù {soLoDaChay} lô: {tongResult.RowsReturned} dòng " +
                   $"({tongResult.RowsInserted} mới, {tongResult.RowsUpdated} ghi đè), {tongResult.ApiCalls} lời gọi. " +
                   (ngayCoSoSomNhat == null
                       ? "Bảng vẫn chưa có dòng nào ở mức toàn site."
                       : $"Bảng nay có số từ {ngayCoSoSomNhat:dd/MM/yyyy} đến {ngayCoSoMoiNhat:dd/MM/yyyy}.") +
                   (tongResult.Truncated ? " CẢNH BÁO: có lô chạm trần phân trang — dữ liệu lô đó BỊ CẮT CỤT." : string.Empty);

        _logger.LogInformation("search-analytics-backfill: {Message}", moTa);

        return new BaseResult
        {
            Result = Result.Success,
            Message = moTa
        };
    }
}
