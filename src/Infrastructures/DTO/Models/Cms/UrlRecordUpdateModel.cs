/*
 * Update request for the meta tags and sitemap settings of an existing URL record; the slug and
 * entity name are not part of it.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class UrlRecordUpdateModel
{
    [Required]
    public int Id { get; set; }
    [MaxLength(512)]
    public string MetaTitle { get; set; } = string.Empty;
    [MaxLength(1024)]
    public string MetaDescription { get; set; } = string.Empty;
    [MaxLength(512)]
    public string MetaKeywords { get; set; } = string.Empty;
    public bool IncludeInSiteMap { get; set; }
    /// <summary>
    /// Unlike UrlRecordModel, Priority here is non-nullable and defaults to 0.
    /// </summary>
    public double Priority { get; set; }
    public SitemapFrequency Frequency { get; set; } = SitemapFrequency.SEVEN;
}
