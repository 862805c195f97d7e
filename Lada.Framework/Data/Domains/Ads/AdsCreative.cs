/*
 * Holds reusable ad content as a plain data row. Headlines and descriptions are kept as JSON text,
 * and the optional MarketingContentId, PostId and BrandAssetId link the creative to where its
 * content came from.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>Reusable ad content (headlines, descriptions, media); Platform empty means shared by every platform.</summary>
public class AdsCreative : BaseEntityWithKey<Guid>
{
    public string Name { get; set; }
    public AdsPlatform? Platform { get; set; }
    public string? FinalUrl { get; set; }
    public string? Path1 { get; set; }
    public string? Path2 { get; set; }
    public string? HeadlinesJson { get; set; }
    public string? DescriptionsJson { get; set; }
    public string? ImageUrl { get; set; }
    public string? VideoUrl { get; set; }
    public Guid? MarketingContentId { get; set; }
    public int? PostId { get; set; }
    public int? BrandAssetId { get; set; }
    public AdsEntityStatus Status { get; set; }
    /// <summary>
    /// These are the ads built from this creative; each AdsItem points back here through
    /// AdsCreativeId.
    /// </summary>
    public ICollection<AdsItem> Items { get; set; } = new List<AdsItem>();
}
