using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A news/blog post of the public site.
/// </summary>
public class Post : BaseEntityWithKey<int>
{
    public string? Title { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? Thumbnail { get; set; }
    public string? OgImage { get; set; }
    public string? Password { get; set; }
    public string? TOC { get; set; }
    public PostStatus Status { get; set; }
    public PostVisibility Visibility { get; set; }
    public bool IsFeatured { get; set; }
    public DateTimeOffset? ValidFrom { get; set; }
    public int? UrlRecordId { get; set; }
    /// <summary>Agency the post is written for; null = the company's own news.</summary>
    public int? AgencyId { get; set; }
    public int? ContentAuthorId { get; set; }
    public int? ContentCheckerId { get; set; }
    public virtual UrlRecord? UrlRecord { get; set; }
    public virtual ICollection<PostTag> PostTags { get; set; } = new List<PostTag>();
    public virtual ICollection<PostCategory> PostCategories { get; set; } = new List<PostCategory>();
    /// <summary>Questions and answers shown under the post (FAQ rich result).</summary>
    public virtual ICollection<Faq> Faqs { get; set; } = new List<Faq>();
}
