/*
 * Holds a search engine's latest inspection of one tracked URL. It records the verdict, the
 * coverage, indexing, fetch and robots states, the rich result verdict, and the canonical the
 * engine chose next to the one the site declared. It also records the last crawl time, sitemap
 * presence and when the check was made.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// Latest index inspection of a URL by a search engine.
/// </summary>
public class SearchIndexStatus : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public Guid SearchUrlId { get; set; }
    public string? Verdict { get; set; }
    public string? CoverageState { get; set; }
    public string? IndexingState { get; set; }
    public string? PageFetchState { get; set; }
    public string? RobotsTxtState { get; set; }
    public string? RichResultsVerdict { get; set; }
    public string? GoogleCanonical { get; set; }
    public string? UserCanonical { get; set; }
    public DateTimeOffset? LastCrawlTime { get; set; }
    public bool? InSitemapPerEngine { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    /// <summary>The inspection answer as received.</summary>
    public string? RawJson { get; set; }
    public virtual SearchUrl? SearchUrl { get; set; }
}
