/*
 * Describes a reusable ad creative, with its text, media links, optional source references, status
 * and usage count. It is a plain data holder.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsCreativeItem
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Platform and PlatformStr are nullable here, unlike the other ad items, so a creative can
    /// exist with no platform set.
    /// </summary>
    public AdsPlatform? Platform { get; set; }
    public string? PlatformStr { get; set; }
    public string? FinalUrl { get; set; }
    public string? Path1 { get; set; }
    public string? Path2 { get; set; }
    /// <summary>
    /// Headlines and Descriptions start as empty lists, so they are never null unless a caller
    /// assigns null.
    /// </summary>
    public List<string> Headlines { get; set; } = [];
    public List<string> Descriptions { get; set; } = [];
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public Guid? MarketingContentId { get; set; }
    public int? PostId { get; set; }
    public int? BrandAssetId { get; set; }
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public int UsageCount { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    public string? CreatedByUserName { get; set; }
}
