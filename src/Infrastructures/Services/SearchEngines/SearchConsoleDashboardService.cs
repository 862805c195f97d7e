using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Đọc trạng thái chỉ mục của SEARCH URL nội bộ từ snapshot Search Console
/// (SearchUrl → SearchUrlStatus).
/// </summary>
/// <remarks>
/// Các công thức tham chiếu:
///   Verdict PASS              → Indexed (Đã được index)
///   Checked && Verdict != PASS → NotIndexed (Không được index)
///   !Checked                  → NotChecked
///   CanonicalMatched == false → canonical không khớp
///   InSitemapPerEngine == false → URL không có trong sitemap của engine
///   RedirectPerEngine == true && !HasRedirectRule → Redirect không rõ nguyên nhân
/// </remarks>
public partial class SearchConsoleDashboardService : ISearchConsoleDashboardService
{
    /// <summary>Verdict (URL inspection) cho biết URL đã được index.</summary>
    private const string VerdictPass = "PASS";

    /// <summary>Từ khóa nhận diện redirect trong CoverageState (tiếng Việt).</summary>
    private const string RedirectWordVi = "chuyển hướng";

    /// <summary>Từ khóa nhận diện redirect trong CoverageState (tiếng Anh).</summary>
    private const string RedirectWordEn = "redirect";

    /// <summary>Số bản ghi log API mặc định mỗi lần lấy.</summary>
    private const int DefaultApiLogTake = 50;

    /// <summary>Giới hạn tối đa số bản ghi log API mỗi lần lấy.</summary>
    private const int MaxApiLogTake = 200;

    /// <summary>
    /// Các cột cho phép sắp xếp theo quy ước SmartTable
    /// (Sort.Predicate = tên property của SearchUrlStatusItem).
    /// </summary>
    private static readonly string[] SortableFields =
    {
        "Id", "Url", "Path", "Group", "EntityName", "EntityId",
        "SitemapLastmod", "InSitemap", "Verdict", "CoverageState", "IndexingState",
        "RobotsTxtState", "PageFetchState", "LastCrawlTime", "CheckedAt",
        "CanonicalMatched", "InSitemapPerEngine", "ChangedNotRecrawled",
        "Checked"
    };

    private readonly LadaDbContext _context;

    private readonly ISearchSettingsReader _settingsReader;

    private readonly ISearchApiLogger _apiLogger;

    public SearchConsoleDashboardService(
        LadaDbContext context,
        ISearchSettingsReader settingsReader,
        ISearchApiLogger apiLogger)
    {
        _context = context;
        _settingsReader = settingsReader;
        _apiLogger = apiLogger;
    }

    // ==================== DANH SÁCH CÓ PHÂN TRANG ====================

    /// <summary>
    /// Lấy danh sách SEARCH URL kèm trạng thái chỉ mục.
    /// </summary>
    public async Task<SmartTableResult<SearchUrlStatusItem>> SearchAsync(SmartTableParam param)
    {
        param ??= new SmartTableParam();

        var engine = SearchEngine.Google;
        string? keyword = null;
        int? group = null;
        string? statusFilter = null;
        string? verdictFilter = null;
        string? coverageState = null;

        if (param.Search?.PredicateObject != null)
        {
            // dynamic binding means a property that is missing or has the wrong type throws at
            // runtime. The (int) casts assume numeric JSON values.
            dynamic obj = param.Search.PredicateObject;

            if (obj.Engine != null)
            {
                // An engine number outside SearchEngine falls back to Google instead of failing.
                engine = ResolveEngine((int)obj.Engine);
            }

            if (obj.Keyword != null)
            {
                // The keyword is lowered here to match the ToLower comparison on Url and Path in
                // the query. Whitespace-only input disables the filter.
                string value = ((string?)obj.Keyword ?? string.Empty).Trim().ToLower();
                keyword = value.Length == 0 ? null : value;
            }

            if (obj.Group != null)
            {
                group = (int)obj.Group;
            }

            if (obj.Verdict != null)
            {
                // Verdict and CoverageState are trimmed but not lowered, so they are matched
                // exactly as stored, case included.
                string value = ((string?)obj.Verdict ?? string.Empty).Trim();
                verdictFilter = value.Length == 0 ? null : value;
            }

            if (obj.CoverageState != null)
            {
                string value = ((string?)obj.CoverageState ?? string.Empty).Trim();
                coverageState = value.Length == 0 ? null : value;
            }

            if (obj.Status != null)
            {
                // Status is lowered, so for example "Indexed" matches the "indexed" key in
                // ApplyStatusFilter. Unknown values leave the query unfiltered.
                string value = ((string?)obj.Status ?? string.Empty).Trim().ToLower();
                statusFilter = value.Length == 0 ? null : value;
            }
        }

        var query = BuildQuery(engine);

        if (keyword != null)
        {
            // Lọc chuỗi con trên Url/Path (so sánh lower-case).
            var value = keyword;
            query = query.Where(x =>
                x.Url.ToLower().Contains(value) || x.Path.ToLower().Contains(value));
        }

        if (group is { } g)
        {
            var value = g;
            query = query.Where(x => (int)x.Group == value);
        }

        if (verdictFilter != null)
        {
            var value = verdictFilter;
            query = query.Where(x => x.Verdict == value);
        }

        if (coverageState != null)
        {
            var value = coverageState;
            query = query.Where(x => x.CoverageState == value);
        }

        query = ApplyStatusFilter(query, statusFilter);

        var sortField = ResolveSortField(param.Sort?.Predicate) ?? "ChangedNotRecrawled";
        // Reverse is honoured only for a recognised sort field. With no predicate or an unknown
        // one, the default ChangedNotRecrawled order is used and any Reverse flag from the client
        // is ignored.
        bool reverse = ResolveSortField(param.Sort?.Predicate) == null || param.Sort?.Reverse == true;

        var result = await PhanTrangAsync(query, param, sortField, reverse);
        // The redirect flags are not stored. They are computed in memory on the page items only,
        // after paging, so they cannot be used for sorting. ApplyStatusFilter repeats the same
        // logic inside the query for filtering.
        StampRedirectFlags(result.Items);

        return result;
    }

    /// <summary>
    /// Phân trang + sắp xếp trên query.
    /// </summary>
    private static async Task<SmartTableResult<SearchUrlStatusItem>> PhanTrangAsync(
        IQueryable<SearchUrlStatusItem> query,
        SmartTableParam param,
        string sortField,
        bool reverse)
    {
        // PageIndex and PageSize are 1-based. Values of zero or below are corrected in place,
        // which also mutates param.Pagination when the caller supplied it.
        var pagination = param.Pagination ?? new Pagination();

        if (pagination.PageIndex <= 0)
        {
            pagination.PageIndex = 1;
        }
        if (pagination.PageSize <= 0)
        {
            pagination.PageSize = 15;
        }

        // The count is taken on the filtered query before ordering and paging, so TotalRecord
        // reflects all matches, not just the current page.
        var totalRecord = await query.CountAsync();

        // ThenBy(Url) gives a stable tie-break so Skip/Take pages do not overlap or drop rows when
        // many items share the same sort key.
        var ordered = SapXep(query, sortField, reverse)
            .ThenBy(x => x.Url);

        var items = await ordered
            .Skip((pagination.PageIndex - 1) * pagination.PageSize)
            .Take(pagination.PageSize)
            .ToListAsync();

        return new SmartTableResult<SearchUrlStatusItem>
        {
            Items = items,
            TotalRecord = totalRecord,
            NumberOfPages = (int)Math.Ceiling((double)totalRecord / pagination.PageSize)
        };
    }

    private static IOrderedQueryable<SearchUrlStatusItem> SapXep(
        IQueryable<SearchUrlStatusItem> query,
        string sortField,
        bool reverse)
    {
        // Every name in SortableFields has a case here. The default branch always sorts
        // ChangedNotRecrawled descending whatever reverse says. A new sortable field must be added
        // both here and in SortableFields.
        return sortField switch
        {
            "Id" => Theo(query, x => x.Id, reverse),
            "EntityName" => Theo(query, x => x.EntityName, reverse),
            "EntityId" => Theo(query, x => x.EntityId, reverse),
            "IndexingState" => Theo(query, x => x.IndexingState, reverse),
            "RobotsTxtState" => Theo(query, x => x.RobotsTxtState, reverse),
            "PageFetchState" => Theo(query, x => x.PageFetchState, reverse),
            "ChangedNotRecrawled" => Theo(query, x => x.ChangedNotRecrawled, reverse),
            "Checked" => Theo(query, x => x.Checked, reverse),
            "Url" => Theo(query, x => x.Url, reverse),
            "Path" => Theo(query, x => x.Path, reverse),
            "Group" => Theo(query, x => x.Group, reverse),
            "SitemapLastmod" => Theo(query, x => x.SitemapLastmod, reverse),
            "InSitemap" => Theo(query, x => x.InSitemap, reverse),
            "Verdict" => Theo(query, x => x.Verdict, reverse),
            "CoverageState" => Theo(query, x => x.CoverageState, reverse),
            "LastCrawlTime" => Theo(query, x => x.LastCrawlTime, reverse),
            "CheckedAt" => Theo(query, x => x.CheckedAt, reverse),
            "CanonicalMatched" => Theo(query, x => x.CanonicalMatched, reverse),
            "InSitemapPerEngine" => Theo(query, x => x.InSitemapPerEngine, reverse),
            _ => Theo(query, x => x.ChangedNotRecrawled, true)
        };
    }

    private static IOrderedQueryable<SearchUrlStatusItem> Theo<TKey>(
        IQueryable<SearchUrlStatusItem> query,
        System.Linq.Expressions.Expression<Func<SearchUrlStatusItem, TKey>> khoa,
        bool reverse)
    {
        return reverse ? query.OrderByDescending(khoa) : query.OrderBy(khoa);
    }

    // ==================== TỔNG QUAN / TIẾN TRÌNH ====================

    /// <summary>
    /// Tổng quan số lượng URL chia theo trạng thái + lần sync cuối.
    /// Dữ liệu tính từ snapshot SearchUrlStatus.
    /// </summary>
    public async Task<SearchConsoleSummaryModel> GetSummaryAsync(SearchEngine engine)
    {
        // The whole snapshot for the engine is loaded into memory. Every count below comes from
        // this one list, so the totals agree with each other, but the cost grows with the number
        // of tracked URLs.
        var items = await BuildQuery(engine).ToListAsync();
        StampRedirectFlags(items);

        // LastSeenAt is nullable, so an empty inventory gives null here instead of throwing.
        var lastInventorySyncAt = await _context.Set<SearchUrl>()
            .Where(x => !x.IsDeleted)
            .MaxAsync(x => x.LastSeenAt);

        // Lấy cờ IsSuccess của các lần gọi API trong 24h gần nhất.
        var since = DateTimeHelper.CurrentTime().AddHours(-24);
        var recentCalls = await _context.Set<SearchEngineApiLog>()
            .Where(x => !x.IsDeleted && x.Engine == engine && x.CreatedTime >= since)
            .Select(x => x.IsSuccess)
            .ToListAsync();

        var settings = await _settingsReader.ReadAsync();
        // The action name "Inspect" must match the string used when inspection calls are logged.
        // Otherwise the daily usage reads as zero.
        var inspectUsedToday = await _apiLogger.CountTodayAsync(engine, "Inspect");

        return new SearchConsoleSummaryModel
        {
            TotalUrls = items.Count,
            Indexed = items.Count(x => x.Verdict == VerdictPass),
            NotIndexed = items.Count(x => x.Checked && x.Verdict != VerdictPass),
            NotChecked = items.Count(x => !x.Checked),
            ChangedNotRecrawled = items.Count(x => x.ChangedNotRecrawled),

            CanonicalMismatch = items.Count(x => x.CanonicalMatched == false),
            NotInGoogleSitemap = items.Count(x => x.InSitemapPerEngine == false),
            // Không URL nào có thông tin redirect → giữ null thay vì đếm.
            RedirectWithoutRule = items.Any(x => x.RedirectPerEngine.HasValue)
                ? items.Count(x => x.RedirectWithoutRule == true)
                : null,
            RedirectRuleButStillInSitemap = items.Count(x => x.RedirectRuleButStillInSitemap),

            ApiCalls24h = recentCalls.Count,
            ApiErrors24h = recentCalls.Count(x => !x),

            HasMetrics = await _context.Set<SearchMetricDaily>().AnyAsync(x => !x.IsDeleted && x.Engine == engine),

            LastInventorySyncAt = lastInventorySyncAt,
            LastInspectAt = items.Max(x => x.CheckedAt),

            ByVerdict = items
                .Where(x => !string.IsNullOrWhiteSpace(x.Verdict))
                .GroupBy(x => x.Verdict!)
                .Select(g => new SearchCountItem
                {
                    Key = g.Key,
                    Label = SearchConsoleLabels.VerdictLabel(g.Key),
                    Count = g.Count()
                })
                .OrderByDescending(x => x.Count)
                .ToList(),

            ByCoverageState = items
                .Where(x => !string.IsNullOrWhiteSpace(x.CoverageState))
                .GroupBy(x => x.CoverageState!)
                .Select(g => new SearchCountItem
                {
                    Key = g.Key,
                    Label = g.Key,
                    Count = g.Count()
                })
                .OrderByDescending(x => x.Count)
                .ToList(),

            ByGroup = items
                .GroupBy(x => x.Group)
                .Select(g => new SearchCountItem
                {
                    Key = ((int)g.Key).ToString(),
                    Label = SearchConsoleLabels.GroupName(g.Key),
                    Count = g.Count()
                })
                .OrderByDescending(x => x.Count)
                .ToList(),

            Settings = new SearchConsoleSettingsModel
            {
                Enabled = settings.Enabled,
                SubmitEnabled = settings.SubmitEnabled,
                CanRead = settings.CanRead,
                CanWrite = settings.CanWrite,
                BlockReason = settings.BlockReason,
                SiteUrl = settings.SiteUrl,
                SitemapUrl = settings.SitemapUrl,
                InspectDailyBudget = settings.InspectDailyBudget,
                InspectUsedToday = inspectUsedToday,
                InspectRemainingToday = Math.Max(0, settings.InspectDailyBudget - inspectUsedToday)
            }
        };
    }

    // ==================== TRẠNG THÁI SITEMAP ====================

    /// <summary>
    /// Trạng thái sitemap snapshot mới nhất + số URL kiểm tra.
    /// </summary>
    public async Task<SearchSitemapStatusModel> GetSitemapStatusAsync(SearchEngine engine)
    {
        var settings = await _settingsReader.ReadAsync();
        var sitemapUrl = settings.SitemapUrl;

        var query = _context.Set<SearchSitemapStatus>()
            .Where(x => !x.IsDeleted && x.Engine == engine);

        // Chỉ lấy snapshot khớp với sitemap đang cấu hình.
        if (!string.IsNullOrWhiteSpace(sitemapUrl))
        {
            // Without this filter, a snapshot from a previously configured sitemap could be
            // reported as current.
            query = query.Where(x => x.SitemapUrl == sitemapUrl);
        }

        var row = await query
            .OrderByDescending(x => x.CheckedAt)
            .FirstOrDefaultAsync();

        var result = new SearchSitemapStatusModel
        {
            SitemapUrl = string.IsNullOrWhiteSpace(sitemapUrl) ? row?.SitemapUrl ?? string.Empty : sitemapUrl,
            InventoryUrlCount = await _context.Set<SearchUrl>()
                .CountAsync(x => !x.IsDeleted),
            HasData = row != null && !string.IsNullOrWhiteSpace(row.RawJson)
        };

        if (row != null)
        {
            result.LastSubmittedAt = row.LastSubmittedAt;
            result.LastSubmittedByGoogle = row.LastSubmittedByGoogle;
            result.LastDownloadedAt = row.LastDownloadedAt;
            result.CheckedAt = row.CheckedAt;
            result.IsPending = row.IsPending;
            result.Errors = row.Errors;
            result.Warnings = row.Warnings;
            result.UrlCountSubmitted = row.UrlCountSubmitted;
        }

        return result;
    }

    /// <summary>
    /// Nhật ký thao tác API gần đây (cho màn hình tiến trình/log).
    /// </summary>
    public async Task<List<SearchApiLogItem>> GetApiLogsAsync(SearchEngine engine, int take)
    {
        // Example: take 0 gives 50, take 120 gives 120, take 500 gives 200.
        var limit = take <= 0 ? DefaultApiLogTake : Math.Min(take, MaxApiLogTake);

        return await _context.Set<SearchEngineApiLog>()
            .Where(x => !x.IsDeleted && x.Engine == engine)
            .OrderByDescending(x => x.CreatedTime)
            .Take(limit)
            .Select(x => new SearchApiLogItem
            {
                Id = x.Id,
                Action = x.Action,
                Url = x.Url,
                Endpoint = x.Endpoint,
                HttpStatusCode = x.HttpStatusCode,
                IsSuccess = x.IsSuccess,
                ErrorMessage = x.ErrorMessage,
                DurationMs = x.DurationMs,
                CreatedTime = x.CreatedTime
            })
            .ToListAsync();
    }

    // ==================== CHI TIẾT 1 DÒNG ====================

    /// <summary>
    /// Lấy chi tiết trạng thái chỉ mục của 1 SEARCH URL theo engine. Null nếu
    /// không tìm thấy.
    /// </summary>
    public async Task<SearchUrlStatusItem?> GetItemAsync(Guid searchUrlId, SearchEngine engine)
    {
        var item = await BuildQuery(engine)
            .FirstOrDefaultAsync(x => x.Id == searchUrlId);

        if (item != null)
        {
            StampRedirectFlags(new[] { item });
        }

        return item;
    }

    // ==================== PRIVATE ====================

    /// <summary>
    /// Tính 2 cờ diagnostics trên projection (không lưu DB):
    ///   RedirectWithoutRule       = RedirectPerEngine && !HasRedirectRule (null nếu RedirectPerEngine null)
    ///   RedirectRuleButStillInSitemap = HasRedirectRule && InSitemap
    /// </summary>
    private static void StampRedirectFlags(IEnumerable<SearchUrlStatusItem>? items)
    {
        if (items == null)
        {
            return;
        }

        foreach (var item in items)
        {
            // This is three-valued. It is null when the engine gave no redirect information, so
            // "unknown" stays distinct from "no redirect".
            item.RedirectWithoutRule = item.RedirectPerEngine.HasValue
                ? item.RedirectPerEngine.Value && !item.HasRedirectRule
                : null;
            item.RedirectRuleButStillInSitemap = item.HasRedirectRule && item.InSitemap;
        }
    }

    /// <summary>
    /// Lọc trạng thái hiển thị trên màn dashboard.
    /// Đã được index / Không được index / Đã thay đổi chưa recrawl / Lỗi.
    /// </summary>
    private static IQueryable<SearchUrlStatusItem> ApplyStatusFilter(
        IQueryable<SearchUrlStatusItem> query,
        string? status)
    {
        return status switch
        {
            "indexed" => query.Where(x => x.Verdict == VerdictPass),
            "not-indexed" => query.Where(x => x.Checked && x.Verdict != VerdictPass),
            "changed-not-recrawled" => query.Where(x => x.ChangedNotRecrawled),
            "error" => query.Where(x => x.Verdict == "FAIL"
                || (x.PageFetchState != null && x.PageFetchState.Contains("ERROR"))),
            "not-checked" => query.Where(x => !x.Checked),
            "not-in-google-sitemap" => query.Where(x => x.InSitemapPerEngine == false),
            "redirect-unexplained" => query.Where(x => x.RedirectPerEngine == true && !x.HasRedirectRule),
            "redirect-still-in-sitemap" => query.Where(x => x.HasRedirectRule && x.InSitemap),
            _ => query
        };
    }

    /// <summary>
    /// Trả tên property (PascalCase) hợp lệ nếu Sort.Predicate khớp, ngược lại null.
    /// </summary>
    private static string? ResolveSortField(string? predicate)
    {
        if (string.IsNullOrWhiteSpace(predicate))
        {
            return null;
        }

        var value = predicate.Trim();
        // Matching ignores case, but the canonical PascalCase name from the array is returned,
        // which is what SapXep switches on.
        return SortableFields.FirstOrDefault(x =>
            string.Equals(x, value, StringComparison.OrdinalIgnoreCase));
    }

    private static SearchEngine ResolveEngine(int value)
    {
        return Enum.IsDefined(typeof(SearchEngine), value)
            ? (SearchEngine)value
            : SearchEngine.Google;
    }
}
