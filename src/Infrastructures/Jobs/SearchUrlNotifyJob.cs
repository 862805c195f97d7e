using Hangfire;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Jobs
{
    /// <summary>
    /// Hangfire job <c>SearchUrlNotifyJob</c>: gửi hàng đợi
    /// <see cref="SearchUrlNotification"/> sang công cụ tìm kiếm.
    ///
    /// <para><b>Công tắc.</b> Job chỉ thật sự báo Google khi cài đặt cho phép —
    /// xem <see cref="ISearchSettingsReader"/>. Khi còn tắt, lượt chạy chỉ
    /// <b>chạy thử</b>: đánh dấu các hàng là bỏ qua và ghi danh sách URL vào
    /// nhật ký lời gọi (Việc = "IndexingDryRun").</para>
    ///
    /// <para><b>Trùng URL — gộp trước khi gọi.</b> Cùng một URL ở nhiều hàng đợi
    /// chỉ báo <b>một</b> lần, không phải một lần cho mỗi hàng.</para>
    /// </summary>
    public class SearchUrlNotifyJob
    {
        /// <summary>Việc ghi trong nhật ký lời gọi khi thật sự báo Google.</summary>
        public const string PublishActionName = "IndexingPublish";

        /// <summary>Việc ghi trong nhật ký lời gọi khi chỉ chạy thử — không gọi đi đâu.</summary>
        public const string DryRunActionName = "IndexingDryRun";

        /// <summary>Số hàng đợi lấy về trong một lượt.</summary>
        public const int MaxRowsPerRun = 500;

        /// <summary>
        /// Số lần thử trước khi xem như thất bại hẳn. Để thử vô hạn thì một
        /// endpoint chết sẽ bị gọi lại mãi mãi.
        /// </summary>
        public const int MaxAttempts = 3;

        /// <summary>
        /// This caps the dry-run summary so one log entry stays bounded even with 500 URLs queued.
        /// </summary>
        private const int MaxUrlsInSummary = 50;

        private readonly LadaDbContext _context;
        private readonly ISearchIndexingClient _client;
        private readonly ISearchSettingsReader _settingsReader;
        private readonly ISearchApiLogger _apiLogger;
        private readonly ILogger<SearchUrlNotifyJob> _logger;

        public SearchUrlNotifyJob(
            LadaDbContext context,
            ISearchIndexingClient client,
            ISearchSettingsReader settingsReader,
            ISearchApiLogger apiLogger,
            ILogger<SearchUrlNotifyJob> logger)
        {
            _context = context;
            _client = client;
            _settingsReader = settingsReader;
            _apiLogger = apiLogger;
            _logger = logger;
        }

        /// <summary>
        /// <see cref="DisableConcurrentExecutionAttribute"/> — hai lượt cùng chạy
        /// sẽ lấy trùng hàng đợi và báo Google hai lần, và đua nhau trên biến
        /// đếm hạn mức.
        /// </summary>
        [DisableConcurrentExecution(0)]
        public async Task<BaseResult> Execute()
        {
            // The result starts as Success and is only lowered by failures or a 429.
            var result = new BaseResult { Result = Result.Success };

            try
            {
                var settings = await _settingsReader.ReadAsync();

                var pending = await GetPendingAsync();
                if (pending.Count == 0)
                {
                    // When the queue is empty, the block reason is still shown so an operator can
                    // see the switch is off.
                    result.Message = settings.CanNotify
                        ? "Hàng đợi rỗng — không có URL nào cần báo."
                        : "Hàng đợi rỗng, và " + settings.NotifyBlockReason;
                    _logger.LogInformation("SearchUrlNotifyJob: hàng đợi rỗng.");
                    return result;
                }

                var groups = GroupByUrl(pending);

                // The dry run comes after the empty check, so a switched-off run over an empty
                // queue writes no log entry.
                if (!settings.CanNotify)
                    return await DryRunAsync(result, settings, groups);

                var used = await _apiLogger.CountTodayAsync(
                    _client.Engine, PublishActionName);
                // Only PublishActionName entries count against the budget, so dry-run entries
                // never use up quota. For example, a budget of 200 with 180 used today leaves 20
                // calls for this run.
                var remaining = settings.IndexingDailyBudget - used;
                if (remaining <= 0)
                {
                    result.Message =
                        $"Đã dùng hết hạn mức {settings.IndexingDailyBudget} lượt báo URL hôm nay " +
                        $"({used} lượt). {groups.Count} URL còn chờ sang lượt sau.";
                    _logger.LogInformation(
                        "SearchUrlNotifyJob: hết hạn mức ngày ({Used}/{Budget}), để lại {Count} URL.",
                        used, settings.IndexingDailyBudget, groups.Count);
                    return result;
                }

                return await PublishAsync(result, groups, remaining);
            }
            catch (SearchQuotaExceededException ex)
            {
                // Google trả 429 — hết hạn mức giữa lượt chạy. Khi Google đã
                // báo hết thì nghe Google: dừng lại, để lượt sau chạy tiếp.
                _apiLogger.Add(_client.Engine, PublishActionName,
                    "urlNotifications:publish", false, 429, null, ex.Message, 0L);
                // The 429 entry is saved here. Rows from earlier successful groups were already
                // saved inside PublishAsync, and rows that failed earlier in this run are saved by
                // the save after each failure.
                await _context.SaveChangesAsync();

                result.Result = Result.Error;
                result.Message = ex.Message;
                _logger.LogWarning(
                    "SearchUrlNotifyJob: hết hạn mức, dừng lượt chạy. {Message}", ex.Message);
            }
            catch (Exception ex)
            {
                // Lưu những gì đã gửi trước khi ném lỗi, nếu còn kịp. Nếu lưu
                // cũng hỏng thì nuốt đi để exception gốc — nguyên nhân thật của
                // sự cố — mới là thứ Hangfire và LogError ghi lại.
                try { await _context.SaveChangesAsync(); }
                catch (Exception saveEx)
                {
                    _logger.LogError(saveEx,
                        "SearchUrlNotifyJob: không lưu được phần đã gửi trước khi ném.");
                }

                _logger.LogError(ex,
                    "SearchUrlNotifyJob: lỗi khi gửi hàng đợi thông báo URL.");
                throw;
            }

            return result;
        }

        // ─── Truy vấn ─────────────────────────────────────────────────────

        private Task<List<SearchUrlNotification>> GetPendingAsync()
        {
            // Oldest ScheduledAt goes first and at most MaxRowsPerRun rows are taken, so rows
            // beyond 500 wait for a later run. Because rows are capped before grouping, one URL
            // can be split across runs.
            return _context.Set<SearchUrlNotification>()
                .Where(x => !x.IsDeleted
                    && x.Engine == SearchEngine.Google
                    && x.Status == SearchNotificationStatus.Pending)
                .OrderBy(x => x.ScheduledAt)
                .Take(MaxRowsPerRun)
                .ToListAsync();
        }

        /// <summary>
        /// Gộp các hàng cùng URL (không phân biệt hoa thường) thành một nhóm,
        /// để mỗi URL chỉ báo Google một lần.
        /// </summary>
        private static List<NotificationGroup> GroupByUrl(List<SearchUrlNotification> pending)
        {
            // The group key is the casing of the first row seen for that URL. The type comes from
            // the row with the latest ScheduledAt. For example, an update at 09:00 and a delete at
            // 10:00 for the same URL give one delete call.
            return pending
                .GroupBy(x => x.Url, StringComparer.OrdinalIgnoreCase)
                .Select(g => new NotificationGroup(
                    g.Key,
                    // Loại của hàng được hẹn muộn nhất trong nhóm thắng.
                    g.OrderByDescending(x => x.ScheduledAt).First().Type,
                    g.ToList()))
                .ToList();
        }

        // ─── Chạy thử ────────────────────────────────────────────────────

        /// <summary>
        /// Đánh dấu mọi hàng là bỏ qua và ghi danh sách URL (tối đa
        /// <see cref="MaxUrlsInSummary"/> dòng) vào một dòng nhật ký lời gọi.
        /// </summary>
        private async Task<BaseResult> DryRunAsync(
            BaseResult result,
            SearchSettings settings,
            List<NotificationGroup> groups)
        {
            var now = DateTimeHelper.CurrentTime();
            var summary = BuildSummary(
                $"Sẽ báo {groups.Count} URL cho Google khi bật Search.Google.IndexingEnabled:",
                groups);

            // Dry-run rows close as Skipped, which GetPendingAsync never selects. Turning the
            // switch on later does not resend them.
            foreach (var group in groups)
                foreach (var row in group.Rows)
                    Close(row, SearchNotificationStatus.Skipped,
                        settings.NotifyBlockReason, now);

            _apiLogger.Add(_client.Engine, DryRunActionName,
                "urlNotifications:publish", true, null, null, null, 0,
                summary);
            await _context.SaveChangesAsync();

            result.Message = $"Chạy thử: {groups.Count} URL đã có thể được báo, nhưng {settings.NotifyBlockReason} "
                           + "Danh sách nằm trong nhật ký lời gọi (việc IndexingDryRun).";
            _logger.LogInformation(
                "SearchUrlNotifyJob: chạy thử — {Count} URL, chưa gửi vì công tắc còn tắt.",
                groups.Count);
            return result;
        }

        // ─── Gửi thật ────────────────────────────────────────────────────

        /// <summary>
        /// Mỗi URL một lời gọi riêng. Dừng gửi khi đã dùng hết phần hạn mức
        /// còn lại, hoặc khi công tắc bị tắt giữa lượt chạy.
        /// </summary>
        private async Task<BaseResult> PublishAsync(
            BaseResult result,
            List<NotificationGroup> groups,
            int remaining)
        {
            var now = DateTimeHelper.CurrentTime();
            var sent = 0;
            var failed = 0;
            var deferred = 0;

            foreach (var group in groups)
            {
                // Hết hạn mức: các nhóm còn lại để sang lượt sau.
                if (sent + failed >= remaining)
                {
                    deferred += group.Rows.Count;
                    continue;
                }

                var response = await _client.PublishAsync(group.Url, group.Type);

                // Rows of this group and of every later group stay Pending. Only this group's rows
                // are added to deferred, so the count in the message can be lower than what is
                // really left.
                if (response.WasBlocked)
                {
                    // Trong lúc chạy tắt công tắc — dừng ngay, không ghi nhật ký,
                    // để mọi hàng vẫn ở Pending cho tới lượt kế.
                    deferred += group.Rows.Count;
                    _logger.LogInformation(
                        "SearchUrlNotifyJob: công tắc tắt giữa lượt chạy ({Reason}) — dừng, giữ lại phần chưa báo.",
                        response.ErrorMessage);
                    break;
                }

                // Mỗi URL được báo một lần duy nhất dù nhóm có bao nhiêu hàng.
                // Đếm theo hàng sẽ đếm trùng: bốn hàng thành công nghĩa là một
                // lần gọi Google chứ không phải bốn, và hạn mức sẽ tự đếm đi
                // nhanh gấp bốn lần thực tế.
                _apiLogger.Add(_client.Engine, PublishActionName,
                    "urlNotifications:publish",
                    response.IsSuccess,
                    response.HttpStatusCode,
                    group.Url,
                    response.ErrorMessage,
                    response.DurationMs,
                    GoogleIndexingClient.ToApiType(group.Type) + " " + group.Url,
                    response.IsSuccess ? null : response.ErrorMessage);

                if (response.IsSuccess)
                {
                    sent++;
                    foreach (var row in group.Rows)
                    {
                        // Ghi lại loại đã chọn cho cả nhóm, không phải của riêng
                        // hàng này — từ lúc này, hàng này đại diện cho thao tác
                        // đã gửi đi ấy.
                        row.Type = group.Type;
                        Close(row, SearchNotificationStatus.Sent, null, now);
                    }
                    // Saving after each success means a crash later in the loop cannot put these
                    // rows back to Pending and get the same URL sent again on the next run.
                    await _context.SaveChangesAsync();
                    continue;
                }

                failed++;
                foreach (var row in group.Rows)
                {
                    // Rows below MaxAttempts stay Pending and are retried on a later run. At the
                    // third failure they close as Failed. Rows of one group can hit the limit at
                    // different times if they joined the queue on different runs.
                    row.Attempts++;
                    row.UpdatedTime = now;
                    row.UpdatedByUserName = "SYSTEM";
                    row.Error = response.ErrorMessage;

                    // Close overwrites Error with the same message and sets SentAt, so a Failed
                    // row also carries its closing time in SentAt.
                    if (row.Attempts >= MaxAttempts)
                        Close(row, SearchNotificationStatus.Failed, response.ErrorMessage, now);
                }
                await _context.SaveChangesAsync();

                _logger.LogWarning(
                    "SearchUrlNotifyJob: báo {Url} thất bại — {Error}",
                    group.Url, response.ErrorMessage);
            }

            // Every branch in the loop has already saved, so this save writes nothing unless
            // something else was changed in the context.
            await _context.SaveChangesAsync();

            result.Message = $"Đã báo {sent} URL cho Google"
                + (failed > 0 ? $", {failed} URL lỗi" : string.Empty)
                + (deferred > 0 ? $", {deferred} việc để sang lượt sau vì hết hạn mức" : string.Empty)
                + ".";
            // Only failed calls turn the result into Error. A run that merely defers rows for
            // quota still reports Success.
            if (failed > 0)
                result.Result = Result.Error;
            _logger.LogInformation(
                "SearchUrlNotifyJob: gửi {Sent}, lỗi {Failed}, hoãn {Deferred}.",
                sent, failed, deferred);
            return result;
        }

        private static void Close(SearchUrlNotification row, SearchNotificationStatus status,
            string? error, DateTimeOffset now)
        {
            row.Status = status;
            // SentAt is set for every closing status, Skipped and Failed included, so it marks
            // when the row was closed, not only when it was sent.
            row.SentAt = now;
            row.Error = error;
            row.UpdatedTime = now;
            row.UpdatedByUserName = "SYSTEM";
        }

        private static string BuildSummary(string header, List<NotificationGroup> groups)
        {
            var preview = groups.Take(MaxUrlsInSummary)
                .Select(g => GoogleIndexingClient.ToApiType(g.Type) + " " + g.Url);
            // For example, 120 groups give 50 listed lines plus "… và 70 URL nữa."
            var tail = groups.Count > MaxUrlsInSummary
                ? $"{Environment.NewLine}… và {groups.Count - MaxUrlsInSummary} URL nữa."
                : string.Empty;
            return header + Environment.NewLine + string.Join(Environment.NewLine, preview) + tail;
        }

        private sealed record NotificationGroup(string Url, SearchNotificationType Type,
            List<SearchUrlNotification> Rows);
    }
}
