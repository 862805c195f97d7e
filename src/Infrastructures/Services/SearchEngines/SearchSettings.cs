namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Cấu hình Search Console / Indexing do Admin đặt.
///
/// Hai công tắc an toàn: <see cref="Enabled"/> bật kết nối đọc, còn
/// <see cref="SubmitEnabled"/> mới cho phép GHI sang Google. Tách đôi như vậy để
/// Admin có thể "phơi bày" trang trước khi cho Google xin gửi sitemap.
///
/// Các công tắc Google đều đọc là NULL ở lần chạy đầu → mặc định TẮT. Đó là chủ ý:
/// một cấu hình tự định vị phải an toàn khi KHÔNG được cấu hình.
/// </summary>
public sealed class SearchSettings
{
    /// <summary>
    /// Shared by both block-reason properties, so each reports the master switch first when it is
    /// off.
    /// </summary>
    private const string EnabledOffReason = "Công tắc Search.Google.Enabled đang tắt.";

    public bool Enabled { get; init; }

    public bool SubmitEnabled { get; init; }

    public string SiteUrl { get; init; } = string.Empty;

    public string SitemapUrl { get; init; } = string.Empty;

    public int InspectDailyBudget { get; init; }

    public int ApiLogRetentionDays { get; init; }

    public bool IndexingEnabled { get; init; }

    public int IndexingDailyBudget { get; init; }

    public int AnalyticsMinImpressions { get; init; }

    public int AnalyticsWindowDays { get; init; }

    public int AnalyticsBackfillMonths { get; init; }

    public int BotVisitRetentionDays { get; init; }

    public bool BotVisitEnabled { get; init; }

    /// <summary>
    /// A blank or whitespace-only SiteUrl blocks reading even with Enabled on. SiteUrl is already
    /// trimmed by the reader.
    /// </summary>
    public bool CanRead => Enabled && !string.IsNullOrWhiteSpace(SiteUrl);

    /// <summary>
    /// Writing requires everything reading requires, plus SubmitEnabled.
    /// </summary>
    public bool CanWrite => CanRead && SubmitEnabled;

    /// <summary>
    /// Unlike CanRead, this does not check SiteUrl. A blank SiteUrl still allows notifying.
    /// </summary>
    public bool CanNotify => Enabled && IndexingEnabled;

    /// <summary>
    /// Empty string exactly when CanNotify is true. Checks run in the same order as CanNotify, so
    /// the first missing switch is the one reported.
    /// </summary>
    public string NotifyBlockReason
    {
        get
        {
            if (!Enabled)
            {
                return EnabledOffReason;
            }
            if (IndexingEnabled)
            {
                return string.Empty;
            }
            return "Công tắc Search.Google.IndexingEnabled đang tắt — chưa báo URL nào cho Google.";
        }
    }

    /// <summary>
    /// Empty string exactly when CanWrite is true. The checks follow CanWrite's order (Enabled,
    /// then SiteUrl, then SubmitEnabled), so only the first blocking cause is reported.
    /// </summary>
    public string BlockReason
    {
        get
        {
            if (!Enabled)
            {
                return EnabledOffReason;
            }
            if (string.IsNullOrWhiteSpace(SiteUrl))
            {
                return "Khoá Search.Google.SiteUrl đang trống — chưa biết property nào trong Search Console.";
            }
            if (SubmitEnabled)
            {
                return string.Empty;
            }
            return "Công tắc Search.Google.SubmitEnabled đang tắt (chỉ đọc, không ghi).";
        }
    }
}
