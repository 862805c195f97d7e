using Hangfire;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs;

/// <summary>
/// Job định kỳ đăng ký sitemap với Google Search Console, theo cài đặt
/// <c>Search.Google.SitemapUrl</c>.
/// </summary>
/// <remarks>
/// <para>
/// Job chỉ nộp nếu hôm nay có URL mới hoặc vừa đổi từ đầu ngày hôm qua (xem <see cref="RecentDays"/>),
/// và mỗi lượt nộp chỉ gửi một yêu cầu nên không chạm tới hạn mức.
/// </para>
/// </remarks>
public class SearchSitemapSubmitJob
{
    /// <summary>Tên thao tác dùng khi ghi log dữ liệu thô.</summary>
    public const string SubmitActionName = "SubmitSitemap";

    /// <summary>Thao tác chạy thử, không gửi lên Google.</summary>
    public const string DryRunActionName = "DryRun";

    /// <summary>Tên thao tác đọc trạng thái sitemap trên Google.</summary>
    public const string GetActionName = "GetSitemap";

    /// <summary>
    /// Số ngày — kể từ đầu ngày hôm qua — xác định URL "mới hoặc vừa đổi" đủ điều kiện nộp lên
    /// Google. Ngưỡng tính từ đầu ngày chứ không phải theo số giờ.
    /// </summary>
    private const int RecentDays = 1;

    /// <summary>Số URL tối đa ghi vào tóm tắt dữ liệu thô trên Admin.</summary>
    private const int MaxUrlsInSummary = 50;

    private readonly LadaDbContext _context;
    private readonly ISearchConsoleClient _client;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ISearchApiLogger _apiLogger;
    private readonly ILogger<SearchSitemapSubmitJob> _logger;

    /// <summary>Khởi tạo job nộp sitemap lên Google Search Console.</summary>
    public SearchSitemapSubmitJob(LadaDbContext context, ISearchConsoleClient client, ISearchSettingsReader settingsReader, ISearchApiLogger apiLogger, ILogger<SearchSitemapSubmitJob> logger)
    {
        _context = context;
        _client = client;
        _settingsReader = settingsReader;
        _apiLogger = apiLogger;
        _logger = logger;
    }

    /// <summary>
    /// Đọc trạng thái sitemap trên Google, rồi nộp lại nếu hôm nay có URL mới hoặc vừa đổi và công
    /// tắc ghi đã bật. Job luôn đọc trạng thái trước để dashboard hiển thị số lỗi mới nhất ngay cả
    /// khi công tắc ghi đang tắt.
    /// </summary>
    /// <returns>Kết quả thực thi của job.</returns>
    [DisableConcurrentExecution(timeoutInSeconds: 0)]
    public async Task<BaseResult> Execute()
    {
        // The result stays Success unless a submission fails or the quota is exceeded. Skipped
        // runs and dry runs count as success.
        var result = new BaseResult { Result = Result.Success };
        try
        {
            var settings = await _settingsReader.ReadAsync();
            // When reading is not possible, the job returns before any API call or save, so
            // nothing is logged or stored for this run.
            if (!settings.CanRead)
            {
                // Không có chứng thực khả dụng thì bỏ qua cả hai bước.
                result.Message = $"Bỏ qua: {settings.BlockReason}";
                _logger.LogInformation("SearchSitemapSubmitJob: {Reason}", settings.BlockReason);
                return result;
            }

            var sitemapUrl = settings.SitemapUrl;
            var readMessage = await ReadSitemapStatusAsync(sitemapUrl);

            var recent = await GetRecentlyChangedUrlsAsync();
            // Changes from ReadSitemapStatusAsync are only tracked until now. Every return path
            // below calls SaveChangesAsync so the read status is stored even when nothing is
            // submitted.
            if (recent.Count == 0)
            {
                // Lưu bản ghi trạng thái dù không nộp.
                await _context.SaveChangesAsync();
                result.Message = $"{readMessage} Không có URL nào mới hoặc vừa đổi từ đầu ngày hôm qua — không nộp.";
                _logger.LogInformation("SearchSitemapSubmitJob: không có thay đổi từ đầu ngày hôm qua, bỏ qua bước nộp.");
                return result;
            }

            var summary = BuildSummary(sitemapUrl, recent);

            // When writing is disabled, the summary is logged as a dry run instead of calling the
            // API. The entry is recorded as successful with no HTTP status and a duration of 0.
            if (!settings.CanWrite)
            {
                _apiLogger.Add(_client.Engine, DryRunActionName, $"sitemaps.submit {sitemapUrl}", true, null, null, null, 0, summary);
                await _context.SaveChangesAsync();
                result.Message = $"{readMessage} Chạy thử: {recent.Count} URL vừa đổi, sẽ nộp sitemap khi bật " +
                                 "Search.Google.SubmitEnabled.";
                _logger.LogInformation("SearchSitemapSubmitJob: chạy thử — {Count} URL vừa đổi, chưa nộp vì công tắc ghi đang tắt.", recent.Count);
                return result;
            }

            // Only this call writes to Google. It is reached only when there are recent URLs and
            // CanWrite is true.
            var response = await _client.SubmitSitemapAsync(sitemapUrl);
            _apiLogger.Add(_client.Engine, SubmitActionName, $"sitemaps.submit {sitemapUrl}", response.IsSuccess,
                response.HttpStatusCode, sitemapUrl, response.ErrorMessage, response.DurationMs, summary);

            // Only a confirmed success stamps LastSubmittedAt. A failed submission leaves the
            // previous stamp in place, so the next run still sees the sitemap as not submitted.
            if (response.IsSuccess)
            {
                // Chỉ ghi nhận đã nộp sau khi Google xác nhận.
                await StampSubmittedAsync(sitemapUrl);
            }

            // This single save persists the read status, the API log entries added through the
            // context and, on success, the submission stamp.
            await _context.SaveChangesAsync();

            result.Message = response.IsSuccess
                ? $"{readMessage} Đã nộp sitemap ({recent.Count} URL vừa đổi)."
                : $"{readMessage} Nộp sitemap thất bại: {response.ErrorMessage}";
            if (!response.IsSuccess)
            {
                // A failed submission is returned as Failed rather than thrown, so Hangfire does
                // not retry it.
                result.Result = Result.Failed;
                _logger.LogWarning("SearchSitemapSubmitJob: nộp sitemap thất bại — {Error}", response.ErrorMessage);
            }
        }
        catch (SearchQuotaExceededException ex)
        {
            // Trả kết quả cho admin thay vì throw, không cần retry nữa.
            _apiLogger.Add(_client.Engine, SubmitActionName, "sitemaps", false, 429, null, ex.Message, 0);
            // The quota path saves too, so the log entry and any status already read are kept
            // before the job returns Failed without retrying.
            await _context.SaveChangesAsync();
            result.Result = Result.Failed;
            result.Message = ex.Message;
            _logger.LogWarning("SearchSitemapSubmitJob: hết hạn mức, dừng lượt chạy. {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            // Rethrow để Hangfire áp chuỗi thử lại.
            _logger.LogError(ex, "SearchSitemapSubmitJob: lỗi khi đọc/nộp sitemap.");
            // This path rethrows without calling SaveChangesAsync. Changes tracked so far in this
            // run are not saved by this method, and Hangfire's retries repeat the whole read and
            // submit.
            throw;
        }

        return result;
    }

    /// <summary>Đọc trạng thái sitemap trên Google và ghi vào bảng <see cref="SearchSitemapStatus"/>.</summary>
    private async Task<string> ReadSitemapStatusAsync(string sitemapUrl)
    {
        var response = await _client.GetSitemapAsync(sitemapUrl);
        _apiLogger.Add(_client.Engine, GetActionName, $"sitemaps.get {sitemapUrl}", response.IsSuccess,
            response.HttpStatusCode, sitemapUrl, response.ErrorMessage, response.DurationMs);
        // On a failed read the status row is left untouched. The job still goes on to check for
        // recent URLs and may submit anyway.
        if (!response.IsSuccess || response.Data == null)
        {
            return $"Không đọc được trạng thái sitemap: {response.ErrorMessage}.";
        }

        var now = DateTimeHelper.CurrentTime();
        var status = await GetOrCreateStatusAsync(sitemapUrl, now);
        status.LastSubmittedByGoogle = response.Data.LastSubmitted;
        status.LastDownloadedAt = response.Data.LastDownloaded;
        status.IsPending = response.Data.IsPending;
        status.Errors = response.Data.Errors;
        status.Warnings = response.Data.Warnings;
        status.UrlCountSubmitted = response.Data.UrlCountSubmitted;
        status.RawJson = response.Data.RawJson;
        status.CheckedAt = now;
        status.UpdatedTime = now;
        status.UpdatedByUserName = "SYSTEM";

        // A null UrlCountSubmitted is shown as "?" rather than 0, so an unknown count is not
        // reported as empty.
        return $"Sitemap: {response.Data.UrlCountSubmitted?.ToString() ?? "?"} URL Google đếm được, " +
               $"{response.Data.Errors} lỗi, {response.Data.Warnings} cảnh báo.";
    }

    /// <summary>Ghi mốc nộp sitemap vào bảng <see cref="SearchSitemapStatus"/>.</summary>
    private async Task StampSubmittedAsync(string sitemapUrl)
    {
        var now = DateTimeHelper.CurrentTime();
        var status = await GetOrCreateStatusAsync(sitemapUrl, now);
        status.LastSubmittedAt = now;
        status.UpdatedTime = now;
        status.UpdatedByUserName = "SYSTEM";
    }

    /// <summary>Lấy bản ghi trạng thái sitemap của engine này, tạo mới nếu chưa có.</summary>
    private async Task<SearchSitemapStatus> GetOrCreateStatusAsync(string sitemapUrl, DateTimeOffset now)
    {
        var engine = _client.Engine;
        // Kiểm tra cả đối tượng vừa thêm trong EF Core để không tạo trùng trước SaveChangesAsync.
        var pending = _context.ChangeTracker.Entries<SearchSitemapStatus>()
            .Select(x => x.Entity)
            .FirstOrDefault(x => x.Engine == engine && x.SitemapUrl == sitemapUrl);
        if (pending != null)
        {
            return pending;
        }

        // This query cannot see rows added through the context but not yet saved, so the
        // change-tracker check above must run first. Without it, a run that creates a status row
        // while reading and then stamps a submission would add a second row for the same engine
        // and sitemap.
        var status = await _context.Set<SearchSitemapStatus>().FirstOrDefaultAsync(x => !x.IsDeleted && x.Engine == engine && x.SitemapUrl == sitemapUrl);
        if (status != null)
        {
            return status;
        }

        status = new SearchSitemapStatus
        {
            Id = Guid.NewGuid(),
            Engine = engine,
            SitemapUrl = sitemapUrl,
            CheckedAt = now,
            CreatedTime = now,
            UpdatedTime = now,
            CreatedByUserName = "SYSTEM",
            UpdatedByUserName = "SYSTEM"
        };
        _context.Set<SearchSitemapStatus>().Add(status);
        return status;
    }

    /// <summary>
    /// Lấy các URL đang nằm trong sitemap được phát hiện lần đầu, hoặc có
    /// <see cref="SearchUrl.SitemapLastmod"/>, từ đầu ngày hôm qua trở đi, mới nhất trước.
    /// </summary>
    private async Task<List<SearchUrl>> GetRecentlyChangedUrlsAsync()
    {
        // The threshold is the start of the day RecentDays before now, not a rolling window. A run
        // at 09:00 therefore looks back 33 hours, and a run at 23:00 looks back 47 hours.
        var threshold = DateTimeHelper.StartOfDay(DateTimeHelper.CurrentTime().AddDays(-RecentDays));
        // A URL qualifies if it was first seen on or after the threshold, even with a null
        // SitemapLastmod. Such rows still appear in the list and the count.
        var urls = await _context.Set<SearchUrl>()
            .Where(x => !x.IsDeleted && x.InSitemap &&
                        (x.FirstSeenAt >= threshold ||
                         (x.SitemapLastmod != null && x.SitemapLastmod >= threshold)))
            .OrderByDescending(x => x.SitemapLastmod)
            .ToListAsync();
        return urls;
    }

    /// <summary>Ghép tóm tắt URL sắp nộp để ghi vào bảng dữ liệu thô.</summary>
    private static string BuildSummary(string sitemapUrl, List<SearchUrl> urls)
    {
        var listed = string.Join(Environment.NewLine, urls.Take(MaxUrlsInSummary).Select(x => x.Url));
        // With 73 URLs, the first 50 are listed and a line reports 23 more. At 50 or fewer, no
        // extra line is added.
        var more = urls.Count > MaxUrlsInSummary ? $"{Environment.NewLine}… và {urls.Count - MaxUrlsInSummary} URL nữa." : string.Empty;
        return $"Sẽ nộp {sitemapUrl}. {urls.Count} URL mới hoặc vừa đổi từ đầu ngày hôm qua:{Environment.NewLine}{listed}{more}";
    }
}
