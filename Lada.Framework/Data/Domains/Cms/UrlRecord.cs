using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Domains.Hr;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// The SEO address of a CMS page (post, product, topic, tag, category, job post): slug, meta tags and sitemap settings. The page it belongs to is the one key that is set.
/// </summary>
public class UrlRecord : BaseEntityWithKey<int>
{
    public string? MetaTitle { get; set; }
    public string? MetaDescription { get; set; }
    public string? MetaKeywords { get; set; }
    /// <summary>Path of the page below the site root, unique among live rows.</summary>
    public string? Slug { get; set; }
    /// <summary>Kind of the page the slug leads to ("Post", "Product", "Topic", "Tag", "Category", "JobPost" ...).</summary>
    public string? EntityName { get; set; }
    public string? EntityDescription { get; set; }
    public bool IncludeInSiteMap { get; set; }
    public double? Priority { get; set; }
    public SitemapFrequency? Frequency { get; set; }
    /// <summary>Hash of the page's published text; a change moves ContentChangedAt (sitemap lastmod).</summary>
    public string? ContentHash { get; set; }
    public DateTimeOffset? ContentChangedAt { get; set; }
    public int? PostId { get; set; }
    public int? ProductId { get; set; }
    public int? TopicId { get; set; }
    public int? TagId { get; set; }
    public int? CategoryId { get; set; }
    public int? JobPostId { get; set; }
    public virtual Post? Post { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Topic? Topic { get; set; }
    public virtual Tag? Tag { get; set; }
    public virtual Category? Category { get; set; }
    public virtual JobPost? JobPost { get; set; }
}
