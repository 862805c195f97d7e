/*
 * Spends each run on Search Console URL inspection for sitemap URLs, limited by what remains of
 * the daily budget. Execute reads the settings, works out the remaining budget, and asks
 * BuildQueueAsync for a prioritised worklist. It then inspects each URL in turn and passes every
 * result to ApplyStatus, which updates the stored status and adds a history row when the verdict
 * or coverage state changed. All database work goes through the one injected context, which is
 * saved after each successful URL and once more at the end.
 */
using Hangfire;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Microsoft.EntityFrameworkCore;
namespace Soldevel.BackEnd.Infrastructures.Jobs;

//Inspects sitemap URLs within the daily `InspectDailyBudget` cap, counted against
//the Inspect calls already logged today.
public class SearchIndexInspectJob
{
    /// <summary>
    /// Both the daily count and every log entry written here use this name, so renaming it would
    /// restart the count of today's calls.
    /// </summary>
    public const string ActionName = "Inspect";

    private readonly LadaDbContext _context;
    private readonly ISearchConsoleClient _client;
    private readonly ISearchSettingsReader _settingsReader;
    private readonly ISearchApiLogger _apiLogger;
    private readonly ILogger<SearchIndexInspectJob> _logger;

    public SearchIndexInspectJob(
        LadaDbContext context,
        ISearchConsoleClient client,
        ISearchSettingsReader settingsReader,
        ISearchApiLogger apiLogger,
        ILogger<SearchIndexInspectJob> logger)
    {
        _context = context;
        _client = client;
        _settingsReader = settingsReader;
        _apiLogger = apiLogger;
        _logger = logger;
    }

    /// <summary>
    /// Hangfire takes a distributed lock for this method; with a zero timeout, a second run that
    /// cannot get the lock at once fails instead of waiting.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 0)]
    public async Task<BaseResult> Execute()
    {
        var result = new BaseResult { Result = Result.Success };

        try
        {
            var settings = await _settingsReader.ReadAsync();
            if (!settings.CanRead)
            {
                result.Message = $"Bỏ qua: {settings.BlockReason}";
                _logger.LogInformation("SearchIndexInspectJob: {Reason}", settings.BlockReason);
                return result;
            }

            var todayUsed = await _apiLogger.CountTodayAsync(_client.Engine, ActionName);
            // For example, a budget of 2000 with 1990 calls already logged today leaves 10 URLs
            // for this run; 2000 or more logged gives zero or less and the run ends.
            var budget = settings.InspectDailyBudget - todayUsed;
            if (budget <= 0)
            {
                result.Message = $"Bỏ qua: đã dùng hết hạn mức {settings.InspectDailyBudget} lượt/ngày.";
                _logger.LogInformation("SearchIndexInspectJob: đã dùng {Used}/{Budget} lượt hôm nay, không kiểm thêm.",
                    todayUsed, settings.InspectDailyBudget);
                return result;
            }

            var worklist = await BuildQueueAsync(budget);
            var checkedCount = 0;
            var changedCount = 0;
            var failedCount = 0;
            var quotaHit = false;

            foreach (var item in worklist)
            {
                try
                {
                    var response = await _client.InspectAsync(item.Url.Url);
                    if (response.WasBlocked)
                    {
                        _logger.LogInformation("SearchIndexInspectJob: dừng giữa chừng vì {Reason}", response.ErrorMessage);
                        // A blocked response is not written to the API log, so it does not use up
                        // today's budget.
                        break;
                    }

                    _apiLogger.Add(_client.Engine, ActionName, "urlInspection/index:inspect",
                        response.IsSuccess, response.HttpStatusCode, item.Url.Url, response.ErrorMessage, response.DurationMs);

                    if (!response.IsSuccess || response.Data == null)
                    {
                        failedCount++;
                        // No status is written for a failed URL, so its CheckedAt stays old and it
                        // keeps its place near the front of later queues.
                        continue;
                    }

                    if (ApplyStatus(item, response.Data))
                    {
                        changedCount++;
                    }

                    checkedCount++;
                    // Saving after each URL keeps the work already done if a later URL throws.
                    await _context.SaveChangesAsync();
                }
                catch (SearchQuotaExceededException quota)
                {
                    // Only a quota error ends the loop quietly; any other exception escapes to the
                    // outer catch and fails the whole job.
                    quotaHit = true;
                    _apiLogger.Add(_client.Engine, ActionName, "urlInspection/index:inspect", false, 429, item.Url.Url, quota.Message, 0L);
                    _logger.LogWarning("SearchIndexInspectJob: hết hạn mức ở URL thứ {Index}, dừng lượt chạy. {Message}",
                        checkedCount + failedCount + 1, quota.Message);
                    break;
                }
            }

            // Flushes anything still pending in the context after the loop ends through a break or
            // a failed item.
            await _context.SaveChangesAsync();
            result.Message = $"Đã kiểm {checkedCount} URL ({changedCount} URL đổi trạng thái, {failedCount} lỗi)"
                             + (quotaHit ? ", dừng sớm vì hết hạn mức." : ".");
            _logger.LogInformation(
                "SearchIndexInspectJob: kiểm {Checked} URL, {Changed} đổi trạng thái, {Failed} lỗi, hạn mức còn lại đầu lượt {Budget}.",
                checkedCount, changedCount, failedCount, budget);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "SearchIndexInspectJob: lỗi khi kiểm trạng thái index.");
            // Rethrowing with the original stack lets Hangfire record the run as failed.
            throw;
        }

        return result;
    }

    //Chooses which sitemap URLs to spend the daily inspection budget on.
    //Order: never-inspected first, then URLs whose sitemap lastmod is newer than the
    //last crawl (or that were never crawled), then the rest; within each group the
    //oldest check comes first.
    private async Task<List<InspectCandidate>> BuildQueueAsync(int budget)
    {
        var engine = _client.Engine;

        // GroupJoin with DefaultIfEmpty is a left outer join, so a URL with no status for this
        // engine still gives one candidate with a null Status, and a URL with several status rows
        // for the engine gives one candidate per row.
        var candidates = await _context.Set<Lada.Framework.Data.Domains.SearchEngines.SearchUrl>()
            .Where(url => !url.IsDeleted && url.InSitemap)
            .GroupJoin(
                _context.Set<Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatus>()
                    .Where(x => !x.IsDeleted && x.Engine == engine),
                url => url.Id,
                status => status.SearchUrlId,
                (url, statuses) => new { url, statuses })
            .SelectMany(
                x => x.statuses.DefaultIfEmpty(),
                (x, status) => new InspectCandidate { Url = x.url, Status = status })
            .ToListAsync();

        // Priority is a C# property, so sorting and Take run in memory after every candidate has
        // been loaded.
        return candidates
            .OrderBy(x => x.Priority)
            .ThenBy(x => x.Status == null ? DateTimeOffset.MinValue : x.Status.CheckedAt)
            .Take(budget)
            .ToList();
    }

    private bool ApplyStatus(InspectCandidate item, UrlInspectionResult data)
    {
        var now = DateTimeHelper.CurrentTime();
        var status = item.Status;
        var stateChanged = false;

        // A URL inspected for the first time always counts as changed, so it gets a first history
        // row.
        if (status == null)
        {
            status = new Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatus
            {
                Id = Guid.NewGuid(),
                Engine = _client.Engine,
                SearchUrlId = item.Url.Id,
                CreatedTime = now,
                CreatedByUserName = "SYSTEM"
            };
            _context.Set<Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatus>().Add(status);
            stateChanged = true;
        }
        else
        {
            //Only a change of verdict or coverage state is kept as history.
            stateChanged = !string.Equals(status.CoverageState, data.CoverageState, StringComparison.Ordinal)
                           || !string.Equals(status.Verdict, data.Verdict, StringComparison.Ordinal);
        }

        // Every field is overwritten, even when nothing changed, and each string is cut to its
        // length limit.
        status.Verdict = Cat(data.Verdict, 32);
        status.CoverageState = Cat(data.CoverageState, 256);
        status.IndexingState = Cat(data.IndexingState, 64);
        status.RobotsTxtState = Cat(data.RobotsTxtState, 64);
        status.PageFetchState = Cat(data.PageFetchState, 64);
        status.LastCrawlTime = data.LastCrawlTime;
        status.GoogleCanonical = Cat(data.GoogleCanonical, 512);
        status.UserCanonical = Cat(data.UserCanonical, 512);
        status.RichResultsVerdict = Cat(data.RichResultsVerdict, 32);
        status.InSitemapPerEngine = data.InSitemapPerEngine;
        status.RawJson = data.RawJson;
        status.CheckedAt = now;
        status.UpdatedTime = now;
        status.UpdatedByUserName = "SYSTEM";

        // When neither verdict nor coverage changed, only CheckedAt and the other current fields
        // move forward.
        if (!stateChanged)
        {
            return false;
        }

        _context.Set<Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatusHistory>().Add(
            new Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatusHistory
            {
                Id = Guid.NewGuid(),
                Engine = _client.Engine,
                SearchUrlId = item.Url.Id,
                CoverageState = Cat(data.CoverageState, 256),
                Verdict = Cat(data.Verdict, 32),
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
    /// Keeps only the first max characters: a 300-character coverage state is stored as its first
    /// 256, and null stays null because the null-conditional comparison is false.
    /// </summary>
    private static string? Cat(string? value, int max) => value?.Length > max ? value.Substring(0, max) : value;

    private sealed class InspectCandidate
    {
        public Lada.Framework.Data.Domains.SearchEngines.SearchUrl Url { get; init; } = null!;
        public Lada.Framework.Data.Domains.SearchEngines.SearchIndexStatus? Status { get; init; }

        //Lower means spend the daily budget on it first.
        public int Priority
        {
            get
            {
                if (Status == null)
                {
                    return 0;
                }

                // For example, a sitemap lastmod on the 10th and a last crawl on the 5th gives 1;
                // a page never crawled whose sitemap has a lastmod also gives 1, while one with no
                // lastmod falls to 2.
                if (Url.SitemapLastmod != null && (Status.LastCrawlTime == null || Url.SitemapLastmod > Status.LastCrawlTime))
                {
                    return 1;
                }

                return 2;
            }
        }
    }

}
