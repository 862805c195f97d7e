using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

/// <summary>
/// SEO record for an entity's URL: meta tags, slug, the name of the owning entity, and sitemap
/// settings.
/// </summary>
public class UrlRecordModel
{
    public long Id { get; set; }
    [MaxLength(512)]
    public string MetaTitle { get; set; }
    [MaxLength(1024)]
    public string MetaDescription { get; set; }
    [MaxLength(512)]
    public string MetaKeywords { get; set; }
    public string Slug { get; set; }
    public string EntityName { get; set; }
    public bool IncludeInSiteMap { get; set; } = true;
    /// <summary>
    /// Priority defaults to 0.75 but is nullable, so a caller can clear it.
    /// </summary>
    public double? Priority { get; set; } = 0.75;
    public SitemapFrequency? Frequency { get; set; }
    /// <summary>
    /// The internal setters let only code in the same assembly assign the audit fields.
    /// </summary>
    public int UpdatedBy { get; internal set; }
    public string UpdatedByUserName { get; internal set; }
}
