using System;
using System.Collections.Generic;
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

/// <summary>Dịch nhãn hiển thị của mục Search Console — màn hình kiểm hiện nghĩa tiếng Việt.</summary>
public static class SearchConsoleLabels
{
    /// <summary>
    /// Any value without its own arm, including an undefined cast, falls back to the "no content
    /// match" label.
    /// </summary>
    public static string GroupName(SearchUrlGroup group) => group switch
    {
        SearchUrlGroup.StaticPage => "Trang tĩnh",
        SearchUrlGroup.Article => "Bài viết",
        SearchUrlGroup.Service => "Dịch vụ",
        SearchUrlGroup.Recruitment => "Tin tuyển dụng",
        SearchUrlGroup.Category => "Danh mục",
        SearchUrlGroup.TopicCategory => "Chủ đề",
        SearchUrlGroup.PostOffice => "Bưu cục",
        _ => "Chưa khớp nội dung",
    };

    /// <summary>Dịch verdict phân-loại của Search Console.</summary>
    public static string VerdictLabel(string verdict)
    {
        // Null, empty or whitespace-only verdicts all mean the URL has not been inspected yet.
        if (string.IsNullOrWhiteSpace(verdict))
        {
            return "Chưa kiểm";
        }

        // The input is trimmed and upper-cased first, so " pass " maps to the PASS label.
        return verdict.Trim().ToUpperInvariant() switch
        {
            "PASS" => "Đã lập chỉ mục",                 // URL đã được lập chỉ mục
            "PARTIAL" => "Lập chỉ mục một phần",        // một phần được lập chỉ mục
            "FAIL" => "Lỗi",                            // có lỗi
            "NEUTRAL" => "Chưa lập chỉ mục",            // chưa được lập chỉ mục
            "VERDICT_UNSPECIFIED" => "Google chưa kết luận",
            _ => verdict,
        };
    }
}

/// <summary>
/// Index state of one URL from the inventory, merged with Search Console results.
/// </summary>
public class SearchUrlStatusItem
{
    public Guid Id { get; set; }

    public string Url { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public SearchUrlGroup Group { get; set; }

    /// <summary>
    /// Null means "derive the label from Group". A set value overrides it, and setting null
    /// restores the derived label.
    /// </summary>
    private string _groupName;

    public string GroupName
    {
        get => _groupName ?? SearchConsoleLabels.GroupName(Group);
        set => _groupName = value;
    }

    public int? EntityId { get; set; }

    public string EntityName { get; set; } = string.Empty;

    public DateTimeOffset? SitemapLastmod { get; set; }

    public bool InSitemap { get; set; }

    /// <summary>
    /// The inspection fields stay null until an inspection result exists.
    /// </summary>
    public string Verdict { get; set; }

    public string CoverageState { get; set; }

    public string IndexingState { get; set; }

    public string RobotsTxtState { get; set; }

    public string PageFetchState { get; set; }

    public DateTimeOffset? LastCrawlTime { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    public string GoogleCanonical { get; set; }

    public string UserCanonical { get; set; }

    /// <summary>Hai Canonical giống nhau khi đã so trong cùng một miền khai gốc.</summary>
    public bool? CanonicalMatched { get; set; }

    /// <summary>
    /// Nullable, unlike InSitemap: null means no per-engine sitemap data.
    /// </summary>
    public bool? InSitemapPerEngine { get; set; }

    /// <summary>Sửa cũ hơn lần Google ghé thăm cuối: Google chưa đọc lại bản mới.</summary>
    public bool ChangedNotRecrawled { get; set; }

    /// <summary>Có phép đo Index Status cho URL này.</summary>
    public bool Checked { get; set; }

    /// <summary>Phép đo Search Analytics mới nhất của URL.</summary>
    public int? Clicks { get; set; }

    /// <summary>Lượt hiển thị trên Google trong cùng phép đo.</summary>
    public int? Impressions { get; set; }

    /// <summary>Có quy tắc chuyển hướng ấn định trong bảng điều hướng.</summary>
    public bool HasRedirectRule { get; set; }

    /// <summary>Google thấy URL này giả lập 3xx khi tải client-render; null khi chưa đo.</summary>
    public bool? RedirectPerEngine { get; set; }

    /// <summary>Google thấy 3xx khi tải client-render mà bảng điều hướng không có quy tắc; null khi chưa đo hoặc có quy tắc.</summary>
    public bool? RedirectWithoutRule { get; set; }

    /// <summary>Có quy tắc chuyển hướng nhưng Google vẫn thấy URL này trong sitemap.</summary>
    public bool RedirectRuleButStillInSitemap { get; set; }
}

/// <summary>
/// Counts for the Search Console dashboard. The By* lists hold the breakdowns.
/// </summary>
public class SearchConsoleSummaryModel
{
    public int TotalUrls { get; set; }

    public int Indexed { get; set; }

    public int NotIndexed { get; set; }

    public int NotChecked { get; set; }

    public int ChangedNotRecrawled { get; set; }

    public int CanonicalMismatch { get; set; }

    public int NotInGoogleSitemap { get; set; }

    /// <summary>Google thấy 3xx khi tải client-render mà bảng điều hướng không có quy tắc; null khi chưa có phép đo.</summary>
    public int? RedirectWithoutRule { get; set; }

    /// <summary>Có quy tắc chuyển hướng mà Google vẫn thấy URL trong sitemap.</summary>
    public int RedirectRuleButStillInSitemap { get; set; }

    public int ApiCalls24h { get; set; }

    public int ApiErrors24h { get; set; }

    /// <summary>Đã có ít nhất một phép đo Search Analytics trong bộ nhớ.</summary>
    public bool HasMetrics { get; set; }

    public DateTimeOffset? LastInventorySyncAt { get; set; }

    public DateTimeOffset? LastInspectAt { get; set; }

    public List<SearchCountItem> ByVerdict { get; set; } = new();

    public List<SearchCountItem> ByCoverageState { get; set; } = new();

    public List<SearchCountItem> ByGroup { get; set; } = new();

    public SearchConsoleSettingsModel Settings { get; set; } = new();
}

/// <summary>
/// Key is the raw grouping value. Label is its display text.
/// </summary>
public class SearchCountItem
{
    public string Key { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public int Count { get; set; }
}

/// <summary>
/// Switches, permissions and the daily inspection quota for Search Console.
/// </summary>
public class SearchConsoleSettingsModel
{
    public bool Enabled { get; set; }

    public bool SubmitEnabled { get; set; }

    public bool CanRead { get; set; }

    public bool CanWrite { get; set; }

    /// <summary>
    /// BlockReason defaults to empty, so an empty string is what the model carries when nothing is
    /// blocked.
    /// </summary>
    public string BlockReason { get; set; } = string.Empty;

    public string SiteUrl { get; set; } = string.Empty;

    public string SitemapUrl { get; set; } = string.Empty;

    /// <summary>
    /// Quota fields for the day: budget, used and remaining.
    /// </summary>
    public int InspectDailyBudget { get; set; }

    public int InspectUsedToday { get; set; }

    public int InspectRemainingToday { get; set; }
}

/// <summary>
/// Submission state of the sitemap.
/// </summary>
public class SearchSitemapStatusModel
{
    public string SitemapUrl { get; set; } = string.Empty;

    public bool HasData { get; set; }

    public DateTimeOffset? LastSubmittedAt { get; set; }

    public DateTimeOffset? LastSubmittedByGoogle { get; set; }

    public DateTimeOffset? LastDownloadedAt { get; set; }

    public DateTimeOffset? CheckedAt { get; set; }

    public bool IsPending { get; set; }

    public int Errors { get; set; }

    public int Warnings { get; set; }

    /// <summary>
    /// Nullable: null means the count is absent, as opposed to zero.
    /// </summary>
    public int? UrlCountSubmitted { get; set; }

    /// <summary>Số URL đang có sẵn trong cục tra cứu.</summary>
    public int InventoryUrlCount { get; set; }
}

/// <summary>
/// One outgoing Search Console API call with its result and duration.
/// </summary>
public class SearchApiLogItem
{
    public Guid Id { get; set; }

    public string Action { get; set; } = string.Empty;

    public string Endpoint { get; set; } = string.Empty;

    public string Url { get; set; }

    public int? HttpStatusCode { get; set; }

    public bool IsSuccess { get; set; }

    public string ErrorMessage { get; set; }

    /// <summary>
    /// Duration is in milliseconds.
    /// </summary>
    public long DurationMs { get; set; }

    public DateTimeOffset? CreatedTime { get; set; }
}

public class SearchInspectNowRequest
{
    public string Url { get; set; } = string.Empty;
}

/// <summary>
/// Result of an on-demand inspection, plus the quota left after it.
/// </summary>
public class SearchInspectNowResult : BaseResult
{
    public SearchUrlStatusItem Item { get; set; }

    public int InspectUsedToday { get; set; }

    public int InspectRemainingToday { get; set; }
}

/// <summary>Hiệu quả tìm kiếm theo chuỗi tìm (từ Search Analytics).</summary>
public class SearchPerformanceSummaryModel
{
    /// <summary>
    /// Same window and data-state fields as BotVisitSummaryModel.
    /// </summary>
    public int Days { get; set; }

    public DateOnly? TuNgay { get; set; }

    public DateOnly? DenNgay { get; set; }

    public DateOnly? NgayCoSoSomNhat { get; set; }

    public DateOnly? NgayCoSoMoiNhat { get; set; }

    public int SoNgayTre { get; set; }

    public int DoTreChotSoNgay { get; set; }

    public SearchPerformanceDataState TrangThai { get; set; }
    public string GiaiThich { get; set; } = string.Empty;

    public int SoNgayCoSo { get; set; }

    public long Clicks { get; set; }

    public long Impressions { get; set; }

    /// <summary>
    /// Sum of position × impressions over the days, kept so an average can be derived without
    /// storing per-day rows.
    /// </summary>
    public decimal PositionWeightedSum { get; set; }

    /// <summary>
    /// The cast to decimal before dividing avoids integer division. Zero impressions gives 0
    /// instead of throwing. Example: 30 clicks / 1200 impressions = 0.025.
    /// </summary>
    public decimal Ctr => Impressions > 0 ? (decimal)Clicks / Impressions : 0;

    /// <summary>
    /// Impression-weighted average position, rounded to 2 decimals with Math.Round's default
    /// to-even midpoint rule. Example: 5400 / 1200 = 4.5.
    /// </summary>
    public decimal Position => Impressions > 0 ? Math.Round(PositionWeightedSum / Impressions, 2) : 0;

    /// <summary>
    /// The previous-period values are null when that period has no data.
    /// </summary>
    public long? ClicksKyTruoc { get; set; }

    public long? ImpressionsKyTruoc { get; set; }

    public int SoNgayCoSoKyTruoc { get; set; }

    public List<SearchPerformanceDayItem> TheoNgay { get; set; } = new();
}

public class SearchPerformanceDayItem
{
    public DateOnly Date { get; set; }

    public long Clicks { get; set; }

    public long Impressions { get; set; }
}

/// <summary>
/// One row of performance data. Here Ctr and Position are plain stored values, not derived as in
/// the summary.
/// </summary>
public class SearchPerformanceRowItem
{
    public string Key { get; set; } = string.Empty;

    public string Url { get; set; }

    public string Query { get; set; }

    public long Clicks { get; set; }

    public long Impressions { get; set; }

    public decimal Ctr { get; set; }

    public decimal Position { get; set; }

    /// <summary>
    /// Nullable: null means membership is unknown.
    /// </summary>
    public bool? InSitemap { get; set; }

    public bool? CoTrongTonKho { get; set; }
}
