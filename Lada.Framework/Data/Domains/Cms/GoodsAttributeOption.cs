using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A choice of a goods attribute, with its price or weight.
/// </summary>
public class GoodsAttributeOption : BaseEntityWithKey<int>
{
    public int AttributeId { get; set; }
    public string? Label { get; set; }
    public decimal? Price { get; set; }
    public decimal? Weight { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public int DisplayOrder { get; set; }
    public virtual GoodsCategoryAttribute? Attribute { get; set; }
}
