/*
 * Syncs the stored SearchUrl inventory with one sitemap file. SyncAsync downloads the XML,
 * ParseSitemap turns each url element into a deduplicated entry, and a SlugMatcher built from live
 * UrlRecord rows assigns each path a group and entity. Entries already stored are refreshed and
 * un-removed, and new ones are added. Stored rows on the sitemap's origin that the sitemap no
 * longer lists are flagged as removed, not deleted. All changes go out in one SaveChangesAsync
 * call, and the counts are returned and partly logged as warnings.
 */
using System.Xml.Linq;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Domains.SearchEngines;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Counters for one run. Restored rows are also counted in Updated. Unmatched overlaps Added and
/// Updated, because unmatched URLs are still stored with the Unknown group.
/// </summary>
public sealed class SearchInventorySyncResult
{
    public int UrlsInSitemap { get; set; }
    public int Added { get; set; }
    public int Updated { get; set; }
    public int Removed { get; set; }
    public int Restored { get; set; }
    public int DuplicatesInSitemap { get; set; }
    public int Unmatched { get; set; }
}

public class SearchInventoryService : ISearchInventoryService
{
    public const string HttpClientName = "SearchSitemap";

    private readonly LadaDbContext _context;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<SearchInventoryService> _logger;
    /// <summary>
    /// Elements are looked up only in this XML namespace, so a sitemap whose tags lack it yields
    /// zero entries and is rejected as empty.
    /// </summary>
    private static readonly XNamespace SitemapNamespace = "http://www.sitemaps.org/schemas/sitemap/0.9";

    public SearchInventoryService(
        LadaDbContext context,
        IHttpClientFactory httpClientFactory,
        ILogger<SearchInventoryService> logger)
    {
        _context = context;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<SearchInventorySyncResult> SyncAsync(
        string sitemapUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sitemapUrl))
        {
            throw new InvalidOperationException(
                "Chưa cấu hình Search.Google.SitemapUrl — không biết đọc hàng tồn kho từ tệp nào.");
        }

        var client = _httpClientFactory.CreateClient(HttpClientName);
        // A non-success status makes GetStringAsync throw, so the inventory is left untouched.
        string xml = await client.GetStringAsync(sitemapUrl, cancellationToken);

        var entries = ParseSitemap(xml, out int duplicates);
        // Without this check an empty parse would leave urlsNow empty, and the removal loop would
        // flag every stored URL on the origin as removed.
        if (entries.Count == 0)
        {
            throw new InvalidOperationException(
                $"Sitemap '{sitemapUrl}' không có URL nào — từ chối cập nhật hàng tồn kho. " +
                "Đây gần như luôn là lỗi sinh sitemap chứ không phải website thật sự trống.");
        }

        var result = new SearchInventorySyncResult
        {
            UrlsInSitemap = entries.Count,
            DuplicatesInSitemap = duplicates
        };
        // One timestamp is shared by every row touched in this run, so the whole batch carries
        // identical LastSeenAt and RemovedAt values.
        var now = DateTimeHelper.CurrentTime();

        // Soft-deleted rows are excluded, so a URL whose only row has IsDeleted set gets a fresh
        // row instead of being revived.
        var existing = await _context.Set<SearchUrl>()
            .Where(x => !x.IsDeleted)
            .ToListAsync(cancellationToken);
        // The lookup ignores case, like the parser's duplicate check. Two live rows whose URLs
        // differ only in case make ToDictionary throw.
        var existingByUrl = existing.ToDictionary(x => x.Url, StringComparer.OrdinalIgnoreCase);

        var matcher = await BuildMatcherAsync(cancellationToken);

        foreach (var entry in entries)
        {
            var match = matcher.Match(entry.Path);
            // Unmatched URLs are counted but still stored below, with Group Unknown and no entity
            // or record ids.
            if (match.Group == SearchUrlGroup.Unknown)
            {
                result.Unmatched++;
            }

            if (existingByUrl.TryGetValue(entry.Url, out var row))
            {
                // A row flagged by an earlier removal comes back here. RemovedAt is cleared, and
                // the row counts as both Restored and Updated.
                if (row.RemovedAt is not null)
                {
                    row.RemovedAt = null;
                    result.Restored++;
                }
                // Classification is recomputed every run, so a slug moving to another record
                // reclassifies the stored URL. FirstSeenAt is never touched on update.
                row.Path = entry.Path;
                row.Group = match.Group;
                row.EntityName = match.EntityName;
                row.EntityId = match.EntityId;
                row.UrlRecordId = match.UrlRecordId;
                row.SitemapLastmod = entry.Lastmod;
                row.SitemapPriority = entry.Priority;
                row.InSitemap = true;
                row.LastSeenAt = now;
                row.UpdatedTime = now;
                row.UpdatedByUserName = "SYSTEM";
                result.Updated++;
            }
            else
            {
                _context.Set<SearchUrl>().Add(new SearchUrl
                {
                    Id = Guid.NewGuid(),
                    Url = entry.Url,
                    Path = entry.Path,
                    Group = match.Group,
                    EntityName = match.EntityName,
                    EntityId = match.EntityId,
                    UrlRecordId = match.UrlRecordId,
                    SitemapLastmod = entry.Lastmod,
                    SitemapPriority = entry.Priority,
                    InSitemap = true,
                    FirstSeenAt = now,
                    LastSeenAt = now,
                    CreatedTime = now,
                    UpdatedTime = now,
                    CreatedByUserName = "SYSTEM",
                    UpdatedByUserName = "SYSTEM"
                });
                result.Added++;
            }
        }

        // Case-insensitive set of this run's URLs; stored rows missing from it are removal
        // candidates.
        var urlsNow = entries.Select(x => x.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var origin = ExtractOrigin(sitemapUrl);
        // Only rows still flagged InSitemap and sharing the sitemap's scheme, host and port are
        // marked. If the sitemap URL is not absolute, the origin is empty and nothing is removed.
        foreach (var row in existing.Where(x =>
                     x.InSitemap && !urlsNow.Contains(x.Url) && IsSameOrigin(x.Url, origin)))
        {
            // Rows are flagged, not deleted, so a URL that reappears later is restored by the
            // update branch above.
            row.InSitemap = false;
            row.RemovedAt = now;
            row.UpdatedTime = now;
            row.UpdatedByUserName = "SYSTEM";
            result.Removed++;
        }

        // Every add, update and removal is saved in this single call. The warnings below are
        // logged only after it succeeds.
        await _context.SaveChangesAsync(cancellationToken);

        if (result.DuplicatesInSitemap > 0)
        {
            _logger.LogWarning(
                "Sitemap có {Count} URL trùng nhau — mỗi URL chỉ nên xuất hiện một lần.",
                result.DuplicatesInSitemap);
        }

        if (result.Removed > 0)
        {
            // By now, removed rows are InSitemap false and matched rows true, so adding Removed
            // back gives the earlier count. Example: 87 still listed plus 13 removed gives before
            // 100 and percent 13. Integer division rounds down, so 1 of 150 logs 0.
            int before = existing.Count(x => x.InSitemap) + result.Removed;
            int percent = before == 0 ? 0 : result.Removed * 100 / before;
            _logger.LogWarning(
                "{Count} URL vừa rơi khỏi sitemap ({TiLe}% so với lượt trước). " +
                "Nếu không phải do cố ý gỡ thì đây là dấu hiệu lỗi sinh sitemap — sự cố 15/09/2026 làm " +
                "13 URL danh mục biến mất vì database production thiếu một cột.",
                result.Removed, percent);
        }

        return result;
    }

    private static List<SitemapEntry> ParseSitemap(string xml, out int duplicates)
    {
        // Malformed XML throws here, before the database is read.
        XDocument doc = XDocument.Parse(xml);

        // An index root holds no url children, so without this check it would fall through to the
        // generic empty-sitemap error instead of this specific message.
        if (doc.Root?.Name == SitemapNamespace + "sitemapindex")
        {
            throw new InvalidOperationException(
                "Tệp này là sitemap index (liệt kê các tệp sitemap con), chưa được hỗ trợ. " +
                "Trỏ Search.Google.SitemapUrl tới một tệp sitemap có thẻ <url>.");
        }

        var list = new List<SitemapEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        duplicates = 0;

        // Entries keep document order; the first occurrence of a repeated loc is the one kept.
        foreach (var urlElement in doc.Descendants(SitemapNamespace + "url"))
        {
            string? loc = (string?)urlElement.Element(SitemapNamespace + "loc");
            // A url with a missing or blank loc is skipped silently and not counted as a
            // duplicate.
            if (string.IsNullOrWhiteSpace(loc))
            {
                continue;
            }

            loc = loc.Trim();

            // The duplicate check uses the trimmed loc, ignores case and runs before truncation.
            // The same address listed twice in different letter case counts one duplicate.
            if (!seen.Add(loc))
            {
                duplicates++;
                continue;
            }

            // Url and Path are capped at MaxUrlLength. Lastmod and Priority are null when the
            // element is missing or does not parse.
            list.Add(new SitemapEntry
            {
                Url = Truncate(loc, MaxUrlLength),
                Path = Truncate(ExtractPath(loc), MaxUrlLength),
                Lastmod = ParseDate((string?)urlElement.Element(SitemapNamespace + "lastmod")),
                Priority = ParsePriority((string?)urlElement.Element(SitemapNamespace + "priority"))
            });
        }

        return list;
    }

    /// <summary>
    /// DB có thể lệch cấu hình thực tế — không để một hàng sai tỉ lệ dài quá ném
    /// "String or binary data would be truncated" cho cả lượt Inventory — vụ
    /// 16/09/2026, `SearchUrls.Path` bị lệch một mức.
    /// </summary>
    private const int MaxUrlLength = 512;

    /// <summary>
    /// Keeps the first max characters, so a 600-character value becomes its first 512.
    /// </summary>
    private static string Truncate(string value, int max)
        => value.Length <= max ? value : value[..max];

    /// <summary>
    /// Returns the scheme, host and any non-default port of an absolute URL, and an empty string
    /// for anything else.
    /// </summary>
    private static string ExtractOrigin(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? parsed.GetLeftPart(UriPartial.Authority) : string.Empty;

    /// <summary>
    /// An empty origin always returns false, which disables removal entirely.
    /// </summary>
    private static bool IsSameOrigin(string url, string origin)
        => !string.IsNullOrEmpty(origin)
           && string.Equals(ExtractOrigin(url), origin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Lấy phần path (không kèm domain) — dùng để khớp với slug trong database Lada.
    /// Path nguyên bản "/" thì trả về "/" — không bị gộp thành rỗng vì đó là trang chủ.
    /// </summary>
    private static string ExtractPath(string url)
    {
        // Relative input gets a leading slash: "a/b" becomes "/a/b", while "/a" is unchanged.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed))
        {
            return url.StartsWith('/') ? url : "/" + url;
        }

        // AbsolutePath drops the query and fragment, so URLs that differ only in query share one
        // Path and one slug match.
        var path = parsed.AbsolutePath;
        return string.IsNullOrEmpty(path) ? "/" : path;
    }

    private static DateTimeOffset? ParseDate(string? raw)
    {
        // Null, empty or unparseable text fails TryParse and is stored as null.
        if (!DateTimeOffset.TryParse(
                raw, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var value))
        {
            return null;
        }

        // The same instant is kept but shifted to the server's local offset.
        return value.ToLocalTime();
    }

    private static decimal? ParsePriority(string? raw)
    {
        // NumberStyles.Any also accepts surrounding whitespace, signs, group separators and a
        // currency symbol. The value is kept as parsed, so "0.8" gives 0.8.
        if (!decimal.TryParse(
                raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        return value;
    }

    private async Task<SlugMatcher> BuildMatcherAsync(CancellationToken cancellationToken)
    {
        // Only key columns of non-deleted records are loaded. There is no ordering, so the
        // database's return order decides which record wins a shared slug in SlugMatcher.
        var records = await _context.Set<UrlRecord>()
            .Where(x => !x.IsDeleted)
            .Select(x => new UrlRecordKey
            {
                Id = x.Id,
                Slug = x.Slug,
                EntityName = x.EntityName,
                PostId = x.PostId,
                ProductId = x.ProductId,
                CategoryId = x.CategoryId,
                TopicId = x.TopicId,
                JobPostId = x.JobPostId
            })
            .ToListAsync(cancellationToken);

        return new SlugMatcher(records);
    }

    private sealed class SitemapEntry
    {
        public string Url { get; init; } = string.Empty;
        public string Path { get; init; } = string.Empty;
        public DateTimeOffset? Lastmod { get; init; }
        public decimal? Priority { get; init; }
    }

    private sealed class UrlRecordKey
    {
        public int Id { get; init; }
        public string Slug { get; init; } = string.Empty;
        public string EntityName { get; init; } = string.Empty;
        public int? PostId { get; init; }
        public int? ProductId { get; init; }
        public int? CategoryId { get; init; }
        public int? TopicId { get; init; }
        public int? JobPostId { get; init; }
    }

    /// <summary>
    /// Khớp slug → nhóm. Database Lada là nguồn sự thật — sitemap chỉ cho biết URL có mặt,
    /// không nói URL đó là gì, nên slug của sản phẩm hay bài viết đều lẫn vào cùng một danh sách.
    /// Tra theo slug (đã chuẩn hóa bỏ dấu "/") thay vì giả định cấu trúc thư mục.
    /// </summary>
    private sealed class SlugMatcher
    {
        /// <summary>
        /// Keys are slugs with leading and trailing slashes removed, compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, UrlRecordKey> _bySlug;

        public SlugMatcher(IEnumerable<UrlRecordKey> records)
        {
            _bySlug = new Dictionary<string, UrlRecordKey>(StringComparer.OrdinalIgnoreCase);
            foreach (var record in records)
            {
                // Blank slugs are skipped; Match never looks up an empty slug, so they could never
                // be found.
                if (string.IsNullOrWhiteSpace(record.Slug))
                {
                    continue;
                }

                // Slug trùng (xảy ra khi khác loại mà gán chung) — giữ bản ghi đọc được trước.
                _bySlug.TryAdd(record.Slug.Trim('/'), record);
            }
        }

        public SlugMatch Match(string path)
        {
            // "/abc/" and a record slug "abc" both normalize to "abc". The record lookup runs
            // first, so a record with slug "mang-luoi" outranks the Agency rule.
            var slug = path.Trim('/');

            if (slug.Length > 0 && _bySlug.TryGetValue(slug, out var record))
            {
                return Build(record);
            }

            // Any path at or under this segment becomes Agency, with no entity id or UrlRecordId.
            if (slug.Equals("mang-luoi", StringComparison.OrdinalIgnoreCase)
                || slug.StartsWith("mang-luoi/", StringComparison.OrdinalIgnoreCase))
            {
                return new SlugMatch { Group = SearchUrlGroup.Agency, EntityName = "Agency" };
            }

            // The root path "/" trims to empty and is classed as Static.
            if (slug.Length == 0)
            {
                return new SlugMatch { Group = SearchUrlGroup.Static, EntityName = "Static" };
            }

            return new SlugMatch { Group = SearchUrlGroup.Unknown, EntityName = string.Empty };
        }

        private static SlugMatch Build(UrlRecordKey record)
        {
            // The first non-null id in this order wins, so a record with both ProductId and
            // CategoryId becomes Product. A record with none is Static with a null EntityId but
            // keeps its UrlRecordId.
            var (group, entityId) = record switch
            {
                { PostId: not null } => (SearchUrlGroup.Topic, record.PostId),
                { ProductId: not null } => (SearchUrlGroup.Product, record.ProductId),
                { JobPostId: not null } => (SearchUrlGroup.JobPost, record.JobPostId),
                { CategoryId: not null } => (SearchUrlGroup.Category, record.CategoryId),
                { TopicId: not null } => (SearchUrlGroup.TopicCategory, record.TopicId),
                _ => (SearchUrlGroup.Static, (int?)null)
            };

            return new SlugMatch
            {
                Group = group,
                EntityName = string.IsNullOrWhiteSpace(record.EntityName) ? group.ToString() : record.EntityName,
                EntityId = entityId,
                UrlRecordId = record.Id
            };
        }
    }

    private sealed class SlugMatch
    {
        public SearchUrlGroup Group { get; init; }
        public string EntityName { get; init; } = string.Empty;
        public int? EntityId { get; init; }
        public int? UrlRecordId { get; init; }
    }
}
