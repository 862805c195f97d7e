using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// An attribute asked for goods of a category (size, weight band ...).
/// </summary>
public class GoodsCategoryAttribute : BaseEntityWithKey<int>
{
    public int ConfigId { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public GoodsAttributeType AttributeType { get; set; }
    public bool IsRequired { get; set; }
    public string? Unit { get; set; }
    /// <summary>The attribute whose options carry the price (one a config).</summary>
    public bool IsPriceAxis { get; set; }
    public int DisplayOrder { get; set; }
    public virtual GoodsCategoryConfig? Config { get; set; }
    public virtual ICollection<GoodsAttributeOption> Options { get; set; } = new List<GoodsAttributeOption>();
}
