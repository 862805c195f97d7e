using Hangfire;
using Lada.Framework.Data.Domains.Hr;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Xếp hàng báo Google — không gửi ngay lúc sửa/xoá tin.
/// Việc gửi do job cron <c>SearchIndexingJob</c> làm theo lô, nhờ đó:
/// <list type="bullet">
///   <item><description>sửa dồn dập vẫn chỉ gửi bản cuối cùng;</description></item>
///   <item><description>hết hạn mức (429) thì phần còn lại để lượt sau — không
///   ngày nào quên; trần 200 lượt/ngày của Indexing API chỉ giữ ở đây,
///   không nằm trong cờ <c>IsEnabled</c> (xem <c>backend/docs/SEARCH_CONSOLE_SETUP.md</c>);</description></item>
///   <item><description>có lịch sử cho Admin xem ở
///   <c>/searchengine/notifications</c>.</description></item>
/// </list>
/// </summary>
public class SearchNotificationOutbox : ISearchNotificationOutbox
{
    /// <summary>
    /// Khoá cấu hình chứa địa chỉ gốc của website, dùng để dựng URL tuyệt
    /// đối gửi cho Google.
    /// </summary>
    public const string BaseUrlConfigKey = "SEO.BaseUrl";

    // Indexing API chỉ nhận trang tin tuyển dụng — đường dẫn phải bắt đầu bằng tiền tố này.
    public const string JobPostPathPrefix = "/tuyen-dung/";

    private readonly LadaDbContext _context;
    private readonly IAppConfigService _appConfigService;
    private readonly ILogger<SearchNotificationOutbox> _logger;

    public SearchNotificationOutbox(
        LadaDbContext context,
        IAppConfigService appConfigService,
        ILogger<SearchNotificationOutbox> logger)
    {
        _context = context;
        _appConfigService = appConfigService;
        _logger = logger;
    }

    // ---------------------------------------------------------------------
    // Xếp hàng
    // ---------------------------------------------------------------------

    public async Task<SearchUrlNotification?> EnqueueJobPostAsync(
        JobPost jobPost,
        SearchNotificationType type,
        CancellationToken cancellationToken = default)
    {
        // Trang public mới stream theo Slug (UrlRecord).
        string? slug = jobPost?.UrlRecord?.Slug;
        // A null jobPost also ends up here through the null-conditional chain, and the log then
        // records a null Id.
        if (string.IsNullOrWhiteSpace(slug))
        {
            _logger.LogInformation("Outbox: bỏ qua tin tuyển dụng {JobPostId} vì chưa có bản ghi URL.", jobPost?.Id);
            return null;
        }

        // The slug gets exactly one leading slash. "abc" and "/abc" both become "/abc".
        SearchUrlNotification? row = await EnqueueAsync("/" + slug.TrimStart('/'), type, cancellationToken);
        return row;
    }

    public async Task<SearchUrlNotification?> EnqueueAsync(
        string url,
        SearchNotificationType type,
        CancellationToken cancellationToken = default)
    {
        // An empty or blank URL returns null with no row. Every other rejection writes a Skipped
        // row.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        string input = url.Trim();
        string? path = null;
        string? error = null;
        // This is the first check, on the caller's input alone. It sets path, which is later
        // appended to the base address.
        if (!UrlRedirectHelper.TryNormalizeToUrl(input, out path, out error))
        {
            return await SkipAsync(input, type, "URL không thuộc website này hoặc có hình dạng nguy hiểm: " + error, cancellationToken);
        }

        string baseUrl = await ReadBaseUrlAsync();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return await SkipAsync(input, type, $"Khoá {BaseUrlConfigKey} đang trống nên không dựng được địa chỉ tuyệt đối để báo.", cancellationToken);
        }

        string? normalizedPath = null;
        string? normalizeError = null;
        // The combined address is normalised again, so a bad configured base is caught here, not
        // just a bad input.
        if (!UrlRedirectHelper.TryNormalizeToUrl(baseUrl.TrimEnd('/') + path, out normalizedPath, out normalizeError))
        {
            return await SkipAsync(input, type, $"Địa chỉ dựng từ {BaseUrlConfigKey} không thuộc website này: " + normalizeError, cancellationToken);
        }

        string pathOnly = UrlRedirectHelper.GetPathOnly(normalizedPath);
        // The prefix check runs on the normalised path only, without the host, and ignores case.
        if (!pathOnly.StartsWith(JobPostPathPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return await SkipAsync(
                input,
                type,
                $"Indexing API chỉ dùng cho trang tin tuyển dụng (đường dẫn bắt đầu bằng '{JobPostPathPrefix}'); đường dẫn này là '{pathOnly}'.",
                cancellationToken);
        }

        // TryNormalizeToUrl keeps an absolute URL whole, so the base address is added in front of
        // normalizedPath only when it is a path.
        string target = normalizedPath.StartsWith('/') ? baseUrl.TrimEnd('/') + normalizedPath : normalizedPath;

        SearchUrlNotification row = NewRow(target, type, DateTimeHelper.CurrentTime());
        row.Status = SearchNotificationStatus.Pending;
        _context.Set<SearchUrlNotification>().Add(row);

        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Outbox: xếp hàng báo {Type} cho {Url}.", type, target);
        return row;
    }

    /// <summary>
    /// Ghi một dòng đã đóng sẵn — nhờ vậy trang lịch sử vẫn cho thấy
    /// URL nào đã bị bỏ qua và vì sao, thay vì âm thầm không có gì.
    /// </summary>
    private async Task<SearchUrlNotification> SkipAsync(
        string url,
        SearchNotificationType type,
        string reason,
        CancellationToken cancellationToken)
    {
        DateTimeOffset now = DateTimeHelper.CurrentTime();

        SearchUrlNotification row = NewRow(url, type, now);
        row.Status = SearchNotificationStatus.Skipped;
        row.Error = reason;
        // A skipped row is marked as sent at creation, so the sending job, which works on Pending
        // rows, does not pick it up.
        row.SentAt = now;
        _context.Set<SearchUrlNotification>().Add(row);

        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogWarning("Outbox: KHÔNG báo {Url} — {Reason}", url, reason);
        return row;
    }

    private static SearchUrlNotification NewRow(string url, SearchNotificationType type, DateTimeOffset now)
    {
        return new SearchUrlNotification
        {
            Id = Guid.NewGuid(),
            Engine = SearchEngine.Google,
            Url = url.Length > 512 ? url.Substring(0, 512) : url,
            Type = type,
            ScheduledAt = now,
            CreatedTime = now,
            UpdatedTime = now,
            CreatedByUserName = "SYSTEM",
            UpdatedByUserName = "SYSTEM"
        };
    }

    /// <summary>
    /// Đọc <see cref="BaseUrlConfigKey"/>, cắt khoảng trắng. Trả chuỗi
    /// rỗng nếu chưa có dòng hoặc rỗng.
    /// </summary>
    private async Task<string> ReadBaseUrlAsync()
    {
        string? value = await _appConfigService.GetConfigValueAsync(BaseUrlConfigKey);
        // A missing config row and a blank value both come back as "", which EnqueueAsync treats
        // as not configured.
        return (value ?? string.Empty).Trim();
    }
}
