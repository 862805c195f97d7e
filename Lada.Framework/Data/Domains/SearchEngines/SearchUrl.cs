using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// A public URL of the site as the sitemap lists it, the unit search-engine state is kept for.
/// </summary>
public class SearchUrl : BaseEntityWithKey<Guid>
{
    public string? Url { get; set; }
    /// <summary>Path of the URL below the site root (lower case, no trailing slash); one live row a path.</summary>
    public string? Path { get; set; }
    public SearchUrlGroup Group { get; set; }
    public string? EntityName { get; set; }
    public int? EntityId { get; set; }
    public int? UrlRecordId { get; set; }
    public DateTimeOffset? SitemapLastmod { get; set; }
    public decimal? SitemapPriority { get; set; }
    public bool InSitemap { get; set; }
    public DateTimeOffset FirstSeenAt { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    /// <summary>When the URL left the sitemap.</summary>
    public DateTimeOffset? RemovedAt { get; set; }
    /// <summary>The index inspections of this URL, one a search engine.</summary>
    public virtual ICollection<SearchIndexStatus> IndexStatuses { get; set; } = new List<SearchIndexStatus>();
}
