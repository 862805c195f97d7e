/*
 * Configures how goods in a category are priced. A config holds a pricing mode and a list of
 * attributes, and each attribute can carry its own list of options.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Cms;

public class GoodsCategoryConfigModel
{
    public int Id { get; set; }
    public int CategoryId { get; set; }
    /// <summary>
    /// A new config starts with Fixed pricing and is active.
    /// </summary>
    public GoodsPricingMode PricingMode { get; set; } = GoodsPricingMode.Fixed;
    public bool IsActive { get; set; } = true;
    public string? Note { get; set; }
    public int UpdatedBy { get; set; }
    /// <summary>
    /// Attributes and Options start as empty lists, so a config with no attributes reads as empty
    /// rather than null.
    /// </summary>
    public List<GoodsCategoryAttributeModel> Attributes { get; set; } = new();
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class GoodsCategoryAttributeModel
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public GoodsAttributeType AttributeType { get; set; }
    public bool IsRequired { get; set; }
    public string? Unit { get; set; }
    public bool IsPriceAxis { get; set; }
    public int DisplayOrder { get; set; }
    public List<GoodsAttributeOptionModel> Options { get; set; } = new();
}
