using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A service (product) page of the public site, built of blocks.
/// </summary>
public class Product : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Thumbnail { get; set; }
    public string? ShortDescription { get; set; }
    public string? Description { get; set; }
    public string? OgImage { get; set; }
    public bool IsFeatured { get; set; }
    public string? TOC { get; set; }
    public ProductType ProductType { get; set; }
    public int? UrlRecordId { get; set; }
    /// <summary>Route of a route product page (city to city); null for other products.</summary>
    public int? RouteFromCityId { get; set; }
    public int? RouteToCityId { get; set; }
    public virtual UrlRecord? UrlRecord { get; set; }
    public virtual ICollection<ProductTag> ProductTags { get; set; } = new List<ProductTag>();
    public virtual ICollection<ProductCategory> ProductCategories { get; set; } = new List<ProductCategory>();
    public virtual ICollection<ProductBlock> ProductBlocks { get; set; } = new List<ProductBlock>();
}
