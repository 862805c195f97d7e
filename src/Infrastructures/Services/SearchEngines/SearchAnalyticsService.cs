using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Kịch bản kéo số liệu vào bảng <c>search_metric_daily</c>.
/// <para>
/// Mỗi mức kéo một khoảng ngày: gọi Google Search Console, ghi lại nhật ký cuộc gọi vào
/// <c>search_engine_api_log</c> (kể cả lần bị chặn hết hạn mức), lọc lưu lượng nền, rồi UPSERT theo
/// khoá <c>(engine, level, date, dimension_hash)</c>.
/// </para>
/// <para>
/// Tình huống gặp hết hạn mức giữa chừng vẫn ghi nhận những mức đã kéo xong — không huỷ giao dịch.
/// </para>
/// </summary>
public class SearchAnalyticsService : ISearchAnalyticsService
{
    /// <summary>Tên "hành động" ghi vào nhật ký cuộc gọi API — dùng để đếm hạn mức GSC.</summary>
    public const string ActionName = "Analytics";

    /// <summary>Giới hạn số trang lấy tối đa cho một mức kéo.</summary>
    private const int MaxPagesPerLevel = 20;

    /// <summary>
    /// Cấp tổng hợp và chiều tương ứng của Search Console API.
    /// </summary>
    public static readonly IReadOnlyList<(SearchMetricLevel Level, string[] Dimensions)> LevelDimensions =
    [
        (SearchMetricLevel.SITE, ["date"]),
        (SearchMetricLevel.PAGE, ["date", "page"]),
        (SearchMetricLevel.QUERY, ["date", "query"]),
        (SearchMetricLevel.PAGE_QUERY, ["date", "page", "query"]),
    ];

    private readonly LadaDbContext _context;
    private readonly ISearchAnalyticsClient _client;
    private readonly ISearchApiLogger _apiLogger;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ILogger<SearchAnalyticsService> _logger;

    public SearchAnalyticsService(
        LadaDbContext context,
        ISearchAnalyticsClient client,
        ISearchApiLogger apiLogger,
        ISearchSettingsReader settingsReader,
        ILogger<SearchAnalyticsService> logger)
    {
        _context = context;
        _client = client;
        _apiLogger = apiLogger;
        _settingsReader = settingsReader;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<SearchAnalyticsPullResult> PullRangeAsync(
        SearchEngine engine,
        DateOnly startDate,
        DateOnly endDate,
        CancellationToken cancellationToken = default)
    {
        var result = new SearchAnalyticsPullResult { StartDate = startDate, EndDate = endDate };

        if (endDate < startDate)
        {
            result.HasError = true;
            result.Message = $"Khoảng ngày ngược: {startDate:yyyy-MM-dd} > {endDate:yyyy-MM-dd}.";
            return result;
        }

        // Đọc cấu hình MỘT lần cho cả lô — lọc ở hai mức khác nhau không được lệch ngưỡng.
        var settings = await _settingsReader.ReadAsync();
        // Any setting of zero or below is raised to 1. A threshold of 1 turns the PAGE_QUERY
        // filter off, because every kept row then has at least one impression.
        var minImpressions = Math.Max(1, settings.AnalyticsMinImpressions);

        // Levels run in list order, SITE first, so a stop in the middle keeps the coarser levels
        // that already finished.
        foreach (var (level, dimensions) in LevelDimensions)
        {
            var blocked = await PullLevelAsync(engine, level, dimensions, startDate, endDate,
                minImpressions, result, cancellationToken);
            if (blocked is not null)
            {
                // A quota stop, block or API error ends the whole batch. Levels already upserted
                // stay saved, but SiteDays is left unset on this path.
                return blocked;
            }
        }

        result.SiteDays = await _context.Set<SearchMetricDaily>()
            .CountAsync(x => !x.IsDeleted
                && x.Engine == engine
                && x.Level == SearchMetricLevel.SITE
                && x.Date >= startDate && x.Date <= endDate,
                cancellationToken);

        return result;
    }

    /// <summary>
    /// Kéo và lưu một mức (cộng dồn các trang). Trả về <see cref="SearchAnalyticsPullResult"/> khi cần
    /// dừng cả lô (bị chặn / API lỗi), hoặc <c>null</c> khi xong mà kéo tiếp được.
    /// </summary>
    private async Task<SearchAnalyticsPullResult?> PullLevelAsync(
        SearchEngine engine,
        SearchMetricLevel level,
        string[] dimensions,
        DateOnly startDate,
        DateOnly endDate,
        int minImpressions,
        SearchAnalyticsPullResult result,
        CancellationToken cancellationToken)
    {
        var rows = new List<SearchAnalyticsRow>();
        var startRow = 0;

        for (var page = 0; page < MaxPagesPerLevel; page++)
        {
            var request = new SearchAnalyticsRequest
            {
                StartDate = startDate,
                EndDate = endDate,
                Dimensions = dimensions,
                StartRow = startRow,
            };

            var endpoint = $"searchAnalytics/query [{string.Join('+', dimensions)}] "
                         + $"{startDate:yyyy-MM-dd}..{endDate:yyyy-MM-dd} startRow={startRow}";

            SearchApiResult<SearchAnalyticsPage> response;
            try
            {
                response = await _client.QueryAsync(request, cancellationToken);
                result.ApiCalls++;
            }
            catch (SearchQuotaExceededException ex)
            {
                // QUAN TRỌNG: ghi lại cả cuộc gọi BỊ CHẶN vào nhật ký. Đó chính là dấu vết dùng để
                // đếm hạn mức — nếu không lưu, biểu đồ "hôm nay đã gọi bao nhiêu" sẽ tụt xuống và
                // khiến mọi người nghĩ vẫn còn dư quota.
                result.ApiCalls++;
                // Status 429 is written by hand: the exception carries no response, and the log
                // row is what marks this attempt against the daily quota.
                _apiLogger.Add(engine, ActionName, endpoint,
                    isSuccess: false,
                    httpStatusCode: 429,
                    errorMessage: ex.Message);
                // Saved at once, because the method returns next and this blocked call must still
                // reach the log that the quota count is read from.
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogWarning("Kéo số liệu tìm kiếm dừng vì hết hạn mức ở mức {Level}: {Message}",
                    level, ex.Message);

                result.QuotaExceeded = true;
                result.Message = ex.Message;
                return result;
            }

            if (response.WasBlocked)
            {
                // Do bộ chống khuếch đại chặn — KHÔNG phải cuộc gọi lên Google. Không đếm vào
                // quota, không ghi nhật ký (chính chỗ đang làm khuếch đại lỗi).
                result.WasBlocked = true;
                result.Message = response.ErrorMessage;
                // The increment right after QueryAsync already counted this blocked response, so
                // this undoes it and the blocked attempt leaves ApiCalls unchanged.
                result.ApiCalls--; // không gọi lên GSC thì KHÔNG được tính vào quota
                return result;
            }

            _apiLogger.Add(engine, ActionName, endpoint,
                isSuccess: response.IsSuccess,
                httpStatusCode: response.HttpStatusCode,
                errorMessage: response.ErrorMessage,
                durationMs: response.DurationMs,
                responseSummary: response.IsSuccess
                    ? $"{response.Data?.Rows.Count ?? 0} dòng"
                    : null);
            // Each page's log row is saved before its result is checked, so failed calls are
            // stored as well and levels finished earlier stay saved.
            await _context.SaveChangesAsync(cancellationToken);

            if (!response.IsSuccess || response.Data is null)
            {
                result.HasError = true;
                result.Message = response.ErrorMessage;
                return result;
            }

            rows.AddRange(response.Data.Rows);

            if (!response.Data.CoTheConTrangSau)
            {
                break;
            }

            // The next offset grows by the rows actually returned. With 1000 rows a page, page 3
            // asks for startRow=2000.
            startRow += response.Data.Rows.Count;

            // Hết vòng lặp mà vẫn "còn trang" — tức là đã chạm trần số trang. Đây là cắt CỤT:
            // dữ liệu khoảng này sẽ thiếu lưu lượng.
            if (page == MaxPagesPerLevel - 1)
            {
                result.Truncated = true;
                _logger.LogWarning(
                    "Kéo số liệu mức {Level} {Start:yyyy-MM-dd}..{End:yyyy-MM-dd} chạm trần {Max} trang mà Google vẫn còn dòng — dữ liệu khoảng này BỊ CẮT CỤT. Thu hẹp lô ngày lại.",
                    level, startDate, endDate, MaxPagesPerLevel);
            }
        }

        // Rows are collected across all pages and upserted once, so a failure on a later page
        // stores nothing for this level.
        result.RowsReturned += rows.Count;

        await UpsertAsync(engine, level, dimensions, startDate, endDate, rows, minImpressions, result,
            cancellationToken);
        return null;
    }

    /// <summary>Ghi các dòng vào <c>search_metric_daily</c> theo khoá <c>(engine, level, date, dimension_hash)</c>.</summary>
    private async Task UpsertAsync(
        SearchEngine engine,
        SearchMetricLevel level,
        string[] dimensions,
        DateOnly startDate,
        DateOnly endDate,
        List<SearchAnalyticsRow> rows,
        int minImpressions,
        SearchAnalyticsPullResult result,
        CancellationToken cancellationToken)
    {
        // RowsInserted/RowsUpdated được CỘNG DỒN qua nhiều mức kéo, nên giữ lại giá trị trước mức
        // này để nhật ký chỉ báo phần của riêng mức này.
        var inserted = result.RowsInserted;
        var updated = result.RowsUpdated;

        // Nạp các bản ghi đã có TRƯỚC, lưu chúng vào 1 dictionary.
        var existing = await _context.Set<SearchMetricDaily>()
            .Where(x => x.Engine == engine
                     && x.Level == level
                     && x.Date >= startDate
                     && x.Date <= endDate)
            .ToListAsync(cancellationToken);

        // Newly added entities also go into this map, so a repeated (date, hash) within one
        // response updates that entity instead of adding a second row with the same key.
        var byKey = new Dictionary<(DateOnly Date, string DimHash), SearchMetricDaily>();
        foreach (var item in existing)
        {
            byKey[(item.Date, item.DimensionHash)] = item;
        }

        var now = DateTimeHelper.CurrentTime();

        // An index of -1 means the level lacks that dimension; page and query then stay null and
        // hash as empty strings.
        var dateIndex = Array.IndexOf(dimensions, "date");
        var pageIndex = Array.IndexOf(dimensions, "page");
        var queryIndex = Array.IndexOf(dimensions, "query");

        // Lọc lưu lượng nền chỉ ở mức PAGE_QUERY, và chỉ khi ngưỡng lớn hơn 1.
        var filterByImpressions = level == SearchMetricLevel.PAGE_QUERY && minImpressions > 1;

        foreach (var row in rows)
        {
            // Rows whose date key is missing or unparsable are skipped without being counted in
            // RowsFilteredOut.
            if (dateIndex < 0 || row.Keys.Count <= dateIndex || !DateOnly.TryParse(row.Keys[dateIndex], out var date))
            {
                // Không có ngày thì không ghi nhận được vào đâu cả.
                continue;
            }

            if (filterByImpressions && row.Impressions < minImpressions)
            {
                // Ba mức SITE, PAGE, QUERY không lọc để giữ lại tổng hiển thị và click thực tế
                // của toàn site.
                result.RowsFilteredOut++;
                continue;
            }

            var page = pageIndex >= 0 && row.Keys.Count > pageIndex ? row.Keys[pageIndex] : null;
            var query = queryIndex >= 0 && row.Keys.Count > queryIndex ? row.Keys[queryIndex] : null;
            // For SITE rows both parts are null, so the hash is the same for every SITE row and
            // only the date tells them apart.
            var dimHash = TinhDimensionHash(page, query);

            if (byKey.TryGetValue((date, dimHash), out var daily))
            {
                // On update only the metrics change. Url, UrlNormalized and Query keep what was
                // written on insert, which for the same key holds the same page and query.
                daily.Clicks = row.Clicks;
                daily.Impressions = row.Impressions;
                // PositionWeighted stores position times impressions, not the average. Position
                // 3.5 with 200 impressions gives 700.0000; divide a sum of these by the summed
                // impressions to get the average back.
                daily.PositionWeighted = TinhPositionWeighted(row);
                // A row that comes back from the API is made live again even if it had been
                // soft-deleted.
                daily.IsDeleted = false;
                daily.UpdatedTime = now;
                result.RowsUpdated++;
            }
            else
            {
                var entity = new SearchMetricDaily
                {
                    Id = Guid.NewGuid(),
                    Engine = engine,
                    Level = level,
                    Date = date,
                    DimensionHash = dimHash,
                    Url = SearchMetricUrl.CatTheoCot(page),
                    UrlNormalized = SearchMetricUrl.CatTheoCot(SearchMetricUrl.ChuanHoa(page)),
                    Query = CatTruyVan(query),
                    Clicks = row.Clicks,
                    Impressions = row.Impressions,
                    PositionWeighted = TinhPositionWeighted(row),
                    CreatedTime = now,
                    UpdatedTime = now,
                };

                _context.Set<SearchMetricDaily>().Add(entity);
                byKey[(date, dimHash)] = entity;
                result.RowsInserted++;
            }
        }

        // One save per level after the loop. A failure here loses only this level's upserts, while
        // the API logs were already saved page by page.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Kéo số liệu tìm kiếm mức {Level} {Start:yyyy-MM-dd}..{End:yyyy-MM-dd}: {Rows} dòng, chèn {Inserted}, ghi đè {Updated}.",
            level, startDate, endDate, rows.Count, result.RowsInserted - inserted, result.RowsUpdated - updated);
    }

    /// <summary>Vị trí bình quân gia quyền theo lượt hiển thị (xem ghi chú ở <see cref="SearchMetricDaily.PositionWeighted"/>).</summary>
    public static decimal TinhPositionWeighted(SearchAnalyticsRow row)
        => Math.Round((decimal)row.Position * row.Impressions, 4);

    /// <summary>
    /// Khoá (dimension_hash) của một tổ hợp chiều. Tách ra để unit test kiểm được tính ổn định giữa
    /// các lần kéo — nếu băm thay đổi giữa hai lần chạy UPSERT sẽ tạo trùng dòng.
    /// </summary>
    public static string TinhDimensionHash(string? url, string? query)
    {
        // The newline separator keeps url "a" with query "bc" apart from url "ab" with query "c".
        // Any change to this format changes every hash and breaks matching with stored rows.
        var content = (url ?? string.Empty) + "\n" + (query ?? string.Empty);
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(content));
        // Lowercase hex of SHA-256, always 64 characters, whatever the input length.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? CatTruyVan(string? query)
        => query is { Length: > 500 } ? query[..500] : query;

    /// <inheritdoc />
    public async Task<DateOnly?> GetNgayCoSoMoiNhatAsync(SearchEngine engine, CancellationToken cancellationToken = default)
    {
        var ngay = await _context.Set<SearchMetricDaily>()
            .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == SearchMetricLevel.SITE)
            .OrderByDescending(x => x.Date)
            .Select(x => x.Date)
            .Take(1)
            .ToListAsync(cancellationToken);

        // Null means no live SITE row exists yet for this engine.
        return ngay.Count == 0 ? null : ngay[0];
    }

    /// <inheritdoc />
    public async Task<DateOnly?> GetNgayCoSoSomNhatAsync(SearchEngine engine, CancellationToken cancellationToken = default)
    {
        var ngay = await _context.Set<SearchMetricDaily>()
            .Where(x => !x.IsDeleted && x.Engine == engine && x.Level == SearchMetricLevel.SITE)
            .OrderBy(x => x.Date)
            .Select(x => x.Date)
            .Take(1)
            .ToListAsync(cancellationToken);

        // Null when no live SITE row exists for this engine.
        return ngay.Count == 0 ? null : ngay[0];
    }
}
