/*
 * Editable state of a product: display text with length caps, an SEO image, the product type, an
 * optional route between two cities, tags, categories and content blocks.
 */
using Lada.Framework.Data.Enums;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class ProductModel : Lada.Framework.DTO.BaseModel<int>
{
    [MaxLength(1024)]
    public string Thumbnail { get; set; }
    [MaxLength(128)]
    public string Name { get; set; }
    [MaxLength(1024)]
    public string ShortDescription { get; set; }
    [MaxLength(2046)]
    public string Description { get; set; }
    [MaxLength(1024)]
    public string OgImage { get; set; } = string.Empty;

    public bool IsFeatured { get; set; }
    public string TOC { get; set; } = string.Empty;
    public ProductType ProductType { get; set; } = ProductType.Standard;
    /// <summary>
    /// Both route ends are nullable, so a product can leave either city unset.
    /// </summary>
    public int? RouteFromCityId { get; set; }
    public int? RouteToCityId { get; set; }
    public List<ProductTagModel> Tags { get; set; } = new List<ProductTagModel>();
    public List<ProductCategoryModel> ProductCategoryModels { get; set; } = new List<ProductCategoryModel>();
    /// <summary>
    /// Unlike Tags and categories, Blocks has no initializer and stays null when the caller sends
    /// none.
    /// </summary>
    public List<ProductBlockModel>? Blocks { get; set; }
}
