/*
 * Holds one engine's report on a sitemap URL: submission and download times, whether processing is
 * pending, error and warning counts, submitted URL count, check time and the raw answer as JSON.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// State of a sitemap as a search engine reports it.
/// </summary>
public class SearchSitemapStatus : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public string? SitemapUrl { get; set; }
    public DateTimeOffset? LastSubmittedAt { get; set; }
    public DateTimeOffset? LastSubmittedByGoogle { get; set; }
    public DateTimeOffset? LastDownloadedAt { get; set; }
    public bool IsPending { get; set; }
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public int? UrlCountSubmitted { get; set; }
    public DateTimeOffset? CheckedAt { get; set; }
    public string? RawJson { get; set; }
}
