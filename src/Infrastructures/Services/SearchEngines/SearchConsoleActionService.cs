/*
 * Runs three operator-triggered Search Console actions: inspecting one inventory URL, resubmitting
 * the configured sitemap, and testing the connection. Each action reads settings first and returns
 * the settings' block reason when reading or writing is not allowed. When a client call is not
 * blocked, it is logged through the API logger with the same manual summary, and the context is
 * then saved. Inspection keeps one status row per engine and URL and adds a history row only when
 * the coverage state or verdict changes. A successful sitemap submit fetches the sitemap status
 * and stamps the submit time on the same row before one save. A SearchQuotaExceededException is
 * recorded as a failed 429 call and turned into a retry-later message.
 */
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using DataEnums = Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines
{
    /// <summary>Việc bấm tay: kiểm trạng thái một URL, nộp lại tệp sơ đồ và thử kết nối.</summary>
    public class SearchConsoleActionService : ISearchConsoleActionService
    {
        /// <summary>
        /// Endpoint label used for every inspection log entry, whether it succeeds, fails or hits
        /// the 429 path.
        /// </summary>
        private const string InspectEndpoint = "urlInspection/index:inspect";
        /// <summary>
        /// Summary attached to every API log entry this service writes.
        /// </summary>
        private const string ManualSummary = "Bấm tay từ màn hình Đồng bộ tìm kiếm.";

        private readonly LadaDbContext _context;
        private readonly ISearchConsoleClient _client;
        private readonly ISearchSettingsReader _settingsReader;
        private readonly ISearchApiLogger _apiLogger;
        private readonly ISearchConsoleDashboardService _dashboardService;
        private readonly ILogger<SearchConsoleActionService> _logger;

        public SearchConsoleActionService(
            LadaDbContext context,
            ISearchConsoleClient client,
            ISearchSettingsReader settingsReader,
            ISearchApiLogger apiLogger,
            ISearchConsoleDashboardService dashboardService,
            ILogger<SearchConsoleActionService> logger)
        {
            _context = context;
            _client = client;
            _settingsReader = settingsReader;
            _apiLogger = apiLogger;
            _dashboardService = dashboardService;
            _logger = logger;
        }

        /// <summary>
        /// Bấm tay kiểm ngay một URL. Chỉ kiểm được URL đang có trong hàng tồn kho. Ghi trạng thái rồi
        /// nhập lịch sử nếu đổi — nhưng chỉ cho một URL, không đụng cả lô.
        /// </summary>
        public async Task<SearchInspectNowResult> InspectNowAsync(string url, CancellationToken cancellationToken = default)
        {
            // Starts as Exception so every early return reports failure; only the completed
            // inspection path sets Success.
            var result = new SearchInspectNowResult { Result = Result.Exception };

            var settings = await _settingsReader.ReadAsync();
            var target = (url ?? string.Empty).Trim();
            if (target.Length == 0)
            {
                result.Message = "Chưa có URL nào để kiểm.";
                // Quota figures are filled even on rejection, so the result always carries used
                // and remaining counts.
                await FillQuotaAsync(result, settings, cancellationToken);
                return result;
            }

            if (!settings.CanRead)
            {
                result.Message = settings.BlockReason;
                await FillQuotaAsync(result, settings, cancellationToken);
                return result;
            }

            // Only a non-deleted inventory row whose Url equals the trimmed input exactly
            // qualifies; no Google call is made for anything else.
            var searchUrl = await _context.Set<SearchUrl>()
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.Url == target, cancellationToken);
            if (searchUrl == null)
            {
                result.Message = "URL này không có trong hàng tồn kho nên không kiểm được. "
                    + "Chỉ kiểm được URL mà lượt đồng bộ sitemap đã ghi nhận — hãy chạy đồng bộ hàng tồn kho trước.";
                _logger.LogWarning("InspectNow: từ chối URL ngoài hàng tồn kho, không gọi ra Google. {Url}", target);
                await FillQuotaAsync(result, settings, cancellationToken);
                return result;
            }

            // Counts today's logged Inspect calls for this engine. The call about to be made is
            // not logged yet.
            var used = await _apiLogger.CountTodayAsync(_client.Engine, "Inspect", cancellationToken);
            // With a budget of 2000 and 2000 already used, 2000 - 2000 = 0, so the call is
            // refused. A budget of zero or less refuses every call.
            if (settings.InspectDailyBudget - used <= 0)
            {
                result.Message = $"Đã dùng hết hạn mức {settings.InspectDailyBudget} lượt kiểm mỗi ngày "
                    + $"({used} lượt hôm nay). Thử lại vào ngày mai.";
                // Reuses the count just taken instead of querying it again.
                SetQuota(result, settings, used);
                return result;
            }

            try
            {
                // Sends the stored inventory Url, not the raw input.
                var response = await _client.InspectAsync(searchUrl.Url, cancellationToken);
                if (response.WasBlocked)
                {
                    // A blocked call adds no log entry and saves nothing. The block reason from
                    // settings is used when the client gave no message.
                    result.Message = response.ErrorMessage ?? settings.BlockReason;
                    SetQuota(result, settings, used);
                    return result;
                }

                // Logged before the outcome is checked, so both successful and failed calls are
                // counted and saved.
                _apiLogger.Add(_client.Engine, "Inspect", InspectEndpoint, response.IsSuccess,
                    response.HttpStatusCode, searchUrl.Url, response.ErrorMessage, response.DurationMs, ManualSummary);

                if (!response.IsSuccess || response.Data == null)
                {
                    // Only the log entry is pending here, because no status was touched. The quota
                    // is then recounted instead of reusing the earlier count.
                    await _context.SaveChangesAsync(cancellationToken);
                    result.Message = "Google không trả được trạng thái: " + response.ErrorMessage;
                    await FillQuotaAsync(result, settings, cancellationToken);
                    return result;
                }

                // Only stages the status and any history row. The save on the next line writes
                // them together with the log entry.
                var changed = await ApplyStatusAsync(searchUrl, response.Data, cancellationToken);
                await _context.SaveChangesAsync(cancellationToken);

                result.Result = Result.Success;
                result.Message = changed
                    ? "Đã kiểm lại. Trạng thái vừa đổi: " + response.Data.CoverageState + "."
                    : "Đã kiểm lại. Trạng thái không đổi: " + response.Data.CoverageState + ".";
                // Loaded only after the save, once the new status has been stored.
                result.Item = await _dashboardService.GetItemAsync(searchUrl.Id, _client.Engine);
                await FillQuotaAsync(result, settings, cancellationToken);
                return result;
            }
            catch (SearchQuotaExceededException ex)
            {
                // No response is available, so 429 and a duration of 0 are recorded explicitly.
                _apiLogger.Add(_client.Engine, "Inspect", InspectEndpoint, false,
                    StatusCodes.Status429TooManyRequests, searchUrl.Url, ex.Message, 0, ManualSummary);
                await _context.SaveChangesAsync(cancellationToken);
                _logger.LogWarning("InspectNow: Google trả 429 khi kiểm {Url}. {Message}", searchUrl.Url, ex.Message);
                result.Message = "Google báo đã hết hạn mức gọi (429). Thử lại sau, không bấm lại liên tục.";
                await FillQuotaAsync(result, settings, cancellationToken);
                return result;
            }
        }

        /// <summary>Ghi trạng thái mới nhất vào bảng trạng thái; nhập lịch sử nếu đổi.</summary>
        private async Task<Boolean> ApplyStatusAsync(SearchUrl searchUrl, UrlInspectionResult data, CancellationToken cancellationToken)
        {
            // One timestamp is shared by the status row and the history row, so CheckedAt and
            // ChangedAt match.
            var now = DateTimeHelper.CurrentTime();
            var engine = _client.Engine;

            // At most one live status row is expected per engine and URL. The first match is
            // updated in place.
            var status = await _context.Set<SearchIndexStatus>()
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.Engine == engine && x.SearchUrlId == searchUrl.Id, cancellationToken);
            var isNew = false;

            if (status == null)
            {
                status = new SearchIndexStatus
                {
                    Id = Guid.NewGuid(),
                    Engine = engine,
                    SearchUrlId = searchUrl.Id,
                    CreatedTime = now,
                    CreatedByUserName = "SYSTEM"
                };
                _context.Set<SearchIndexStatus>().Add(status);
                // A first-ever status counts as a change, so the URL gets an initial history row.
                isNew = true;
            }
            else
            {
                // Compared before the fields are overwritten, using ordinal comparison. Only
                // coverage state and verdict matter. A change in indexing, robots or fetch state
                // alone adds no history.
                isNew = !string.Equals(status.CoverageState, data.CoverageState, StringComparison.Ordinal)
                    || !string.Equals(status.Verdict, data.Verdict, StringComparison.Ordinal);
            }

            // Values are cut to fixed maximum lengths. Null becomes empty for these fields, while
            // the canonicals and rich-results verdict below stay nullable.
            status.Verdict = Cut(data.Verdict, 32) ?? string.Empty;
            status.CoverageState = Cut(data.CoverageState, 256) ?? string.Empty;
            status.IndexingState = Cut(data.IndexingState, 64) ?? string.Empty;
            status.RobotsTxtState = Cut(data.RobotsTxtState, 64) ?? string.Empty;
            status.PageFetchState = Cut(data.PageFetchState, 64) ?? string.Empty;
            status.LastCrawlTime = data.LastCrawlTime;
            status.GoogleCanonical = Cut(data.GoogleCanonical, 512);
            status.UserCanonical = Cut(data.UserCanonical, 512);
            status.RichResultsVerdict = Cut(data.RichResultsVerdict, 32);
            status.InSitemapPerEngine = data.InSitemapPerEngine;
            // The raw payload is stored uncut.
            status.RawJson = data.RawJson;
            status.CheckedAt = now;
            status.UpdatedTime = now;
            status.UpdatedByUserName = "SYSTEM";

            // Here isNew means "new or changed"; when false, the status is updated without a
            // history entry.
            if (!isNew)
            {
                return false;
            }

            // The history row takes the same cut values as the status row.
            _context.Set<SearchIndexStatusHistory>().Add(new SearchIndexStatusHistory
            {
                Id = Guid.NewGuid(),
                Engine = engine,
                SearchUrlId = searchUrl.Id,
                CoverageState = Cut(data.CoverageState, 256) ?? string.Empty,
                Verdict = Cut(data.Verdict, 32) ?? string.Empty,
                LastCrawlTime = data.LastCrawlTime,
                ChangedAt = now,
                CreatedTime = now,
                UpdatedTime = now,
                CreatedByUserName = "SYSTEM",
                UpdatedByUserName = "SYSTEM"
            });

            return true;
        }

        /// <summary>
        /// Nộp lại tệp sơ đồ. Nộp xong liền lấy lại trạng thái sitemaps.get — để thấy số đã nộp, ngày
        /// tải về và cờ chờ xử lý ngay, mà không phải chờ đến lần chạy đồng bộ hằng ngày.
        /// </summary>
        public async Task<BaseResult> SubmitSitemapNowAsync(CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            // Submitting requires CanWrite, while inspection and the connection test require only
            // CanRead.
            if (!settings.CanWrite)
            {
                _logger.LogInformation("SubmitSitemapNow: bị chặn — {Reason}", settings.BlockReason);
                return new BaseResult { Result = Result.Exception, Message = settings.BlockReason };
            }

            var sitemapUrl = settings.SitemapUrl;
            // A null, empty or whitespace-only sitemap URL stops the submit before any call is
            // made.
            if (string.IsNullOrWhiteSpace(sitemapUrl))
            {
                return new BaseResult { Result = Result.Exception, Message = "Khoá Search.Google.SitemapUrl đang trống — chưa biết nộp tệp nào." };
            }

            // The sitemap URL is part of the endpoint label, so log entries for different sitemaps
            // can be told apart.
            var endpoint = "sitemaps.submit " + sitemapUrl;

            try
            {
                var response = await _client.SubmitSitemapAsync(sitemapUrl, cancellationToken);
                if (response.WasBlocked)
                {
                    // A blocked submit returns without logging or saving.
                    return new BaseResult { Result = Result.Exception, Message = response.ErrorMessage ?? settings.BlockReason };
                }

                _apiLogger.Add(_client.Engine, "SubmitSitemap", endpoint, response.IsSuccess,
                    response.HttpStatusCode, sitemapUrl, response.ErrorMessage, response.DurationMs, ManualSummary);

                if (response.IsSuccess)
                {
                    // Sitemaps.submit không trả về trạng thái, nên hỏi lại ngay.
                    await RefreshSitemapStatusAsync(sitemapUrl, cancellationToken);
                    // Must run after the refresh. If the refresh added a new unsaved row, the
                    // stamp finds that tracked row instead of adding a duplicate.
                    await StampSubmittedAsync(sitemapUrl, cancellationToken);
                }

                // One save covers the submit log entry, the refreshed status and the stamp. On
                // failure it saves only the log entry.
                await _context.SaveChangesAsync(cancellationToken);

                if (!response.IsSuccess)
                {
                    _logger.LogWarning("SubmitSitemapNow: nộp thất bại — {Error}", response.ErrorMessage);
                    return new BaseResult { Result = Result.Exception, Message = "Nộp sitemap thất bại: " + response.ErrorMessage };
                }

                return new BaseResult { Result = Result.Success, Message = "Đã nộp lại " + sitemapUrl + ". Google thường mất vài giờ tới vài ngày mới đọc tệp." };
            }
            catch (SearchQuotaExceededException ex)
            {
                _apiLogger.Add(_client.Engine, "SubmitSitemap", endpoint, false,
                    StatusCodes.Status429TooManyRequests, sitemapUrl, ex.Message, 0, ManualSummary);
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogWarning("SubmitSitemapNow: Google trả 429. {Message}", ex.Message);
                return new BaseResult { Result = Result.Exception, Message = "Google báo đã hết hạn mức gọi (429). Thử lại sau, không bấm lại liên tục." };
            }
        }

        /// <summary>Lấy sitemaps.get ngay sau khi nộp, để thấy số đã nộp và ngày Google tải về.</summary>
        private async Task RefreshSitemapStatusAsync(String sitemapUrl, CancellationToken cancellationToken)
        {
            // Assigned only on the successful path. Every other path returns before the status row
            // is touched.
            SitemapStatusResult data;
            try
            {
                var response = await _client.GetSitemapAsync(sitemapUrl, cancellationToken);
                if (response.WasBlocked)
                {
                    // A blocked, failed or quota-limited refresh never fails the submit; the
                    // caller still stamps the submit time and saves.
                    return;
                }

                _apiLogger.Add(_client.Engine, "GetSitemap", "sitemaps.get " + sitemapUrl, response.IsSuccess,
                    response.HttpStatusCode, sitemapUrl, response.ErrorMessage, response.DurationMs, ManualSummary);

                if (!response.IsSuccess || response.Data == null)
                {
                    return;
                }

                data = response.Data;
            }
            catch (SearchQuotaExceededException ex)
            {
                _apiLogger.Add(_client.Engine, "GetSitemap", "sitemaps.get " + sitemapUrl, false,
                    StatusCodes.Status429TooManyRequests, sitemapUrl, ex.Message, 0, ManualSummary);
                // No save happens here. The caller's save also persists this failed log entry.
                return;
            }

            var now = DateTimeHelper.CurrentTime();
            var engine = _client.Engine;

            // The row is keyed by engine and sitemap URL. A row loaded here is tracked, and
            // StampSubmittedAsync then updates it.
            var status = await _context.Set<SearchSitemapStatus>()
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.Engine == engine && x.SitemapUrl == sitemapUrl, cancellationToken);

            if (status == null)
            {
                status = new SearchSitemapStatus
                {
                    Id = Guid.NewGuid(),
                    Engine = engine,
                    SitemapUrl = sitemapUrl,
                    CreatedTime = now,
                    CreatedByUserName = "SYSTEM"
                };
                _context.Set<SearchSitemapStatus>().Add(status);
            }

            // This is the submit time Google reports, kept apart from LastSubmittedAt, which
            // StampSubmittedAsync sets from the local clock.
            status.LastSubmittedByGoogle = data.LastSubmitted;
            status.LastDownloadedAt = data.LastDownloaded;
            status.IsPending = data.IsPending;
            status.Errors = data.Errors;
            status.Warnings = data.Warnings;
            status.UrlCountSubmitted = data.UrlCountSubmitted;
            status.RawJson = data.RawJson;
            status.CheckedAt = now;
            status.UpdatedTime = now;
            status.UpdatedByUserName = "SYSTEM";
        }

        /// <summary>Ghi lại thời điểm mình đã nộp tệp sơ đồ.</summary>
        private async Task StampSubmittedAsync(String sitemapUrl, CancellationToken cancellationToken)
        {
            var now = DateTimeHelper.CurrentTime();
            var engine = _client.Engine;

            // The row the status refresh just added (not saved yet) is stamped, not a second one.
            var status = _context.Set<SearchSitemapStatus>().Local
                .FirstOrDefault(x => !x.IsDeleted && x.Engine == engine && x.SitemapUrl == sitemapUrl)
                ?? await _context.Set<SearchSitemapStatus>()
                .FirstOrDefaultAsync(x => !x.IsDeleted && x.Engine == engine && x.SitemapUrl == sitemapUrl, cancellationToken);

            if (status == null)
            {
                // Nộp đã thành công mà chưa có dòng — ghi nhớ ngay để không mất dấu vết nộp đó.
                status = new SearchSitemapStatus
                {
                    Id = Guid.NewGuid(),
                    Engine = engine,
                    SitemapUrl = sitemapUrl,
                    CheckedAt = now,
                    CreatedTime = now,
                    CreatedByUserName = "SYSTEM"
                };
                _context.Set<SearchSitemapStatus>().Add(status);
            }

            // Set on every successful submit, whether or not the status refresh succeeded.
            status.LastSubmittedAt = now;
            status.UpdatedTime = now;
            status.UpdatedByUserName = "SYSTEM";
        }

        /// <summary>Thử kết nối tới Search Console bằng sitemaps.list và ghi lại lượt gọi.</summary>
        public async Task<BaseResult> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            var settings = await _settingsReader.ReadAsync();
            // A connection test only reads, so CanRead is enough.
            if (!settings.CanRead)
            {
                return new BaseResult { Result = Result.Exception, Message = settings.BlockReason };
            }

            try
            {
                // The client's result is returned unchanged. Its Result value decides the logged
                // success flag and whether the error message is logged.
                var result = await _client.TestConnectionAsync(cancellationToken);

                // Logged under the GetSitemap operation with no HTTP status, URL or duration,
                // since the client returns only a BaseResult.
                _apiLogger.Add(_client.Engine, "GetSitemap", "sitemaps.list",
                    result.Result == Result.Success, null, null,
                    result.Result == Result.Success ? null : result.Message, 0, ManualSummary);
                await _context.SaveChangesAsync(cancellationToken);

                return result;
            }
            catch (SearchQuotaExceededException ex)
            {
                _apiLogger.Add(_client.Engine, "GetSitemap", "sitemaps.list", false,
                    StatusCodes.Status429TooManyRequests, null, ex.Message, 0, ManualSummary);
                await _context.SaveChangesAsync(cancellationToken);

                _logger.LogWarning("TestConnection: Google trả 429. {Message}", ex.Message);
                return new BaseResult { Result = Result.Exception, Message = "Google báo đã hết hạn mức gọi (429). Thử lại sau, không bấm lại liên tục." };
            }
        }

        /// <summary>Gắn hai cột vào kết quả kiểm: đã dùng bao nhiêu và còn bao nhiêu.</summary>
        private async Task FillQuotaAsync(SearchInspectNowResult result, SearchSettings settings, CancellationToken cancellationToken)
        {
            // Runs a fresh count on each call, separate from any count taken earlier in
            // InspectNowAsync.
            var used = await _apiLogger.CountTodayAsync(_client.Engine, "Inspect", cancellationToken);
            SetQuota(result, settings, used);
        }

        private static void SetQuota(SearchInspectNowResult result, SearchSettings settings, int used)
        {
            result.InspectUsedToday = used;
            // Remaining is clamped at zero. With a budget of 100 and 120 used, it shows 0 rather
            // than -20.
            result.InspectRemainingToday = Math.Max(0, settings.InspectDailyBudget - used);
        }

        private static string? Cut(string? value, int max)
        {
            // A null value or one within the limit is returned as is. A 40-character verdict with
            // a limit of 32 keeps its first 32 characters.
            return value != null && value.Length > max ? value.Substring(0, max) : value;
        }
    }
}
