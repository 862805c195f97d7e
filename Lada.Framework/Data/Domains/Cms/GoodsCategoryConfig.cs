using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// How goods of a category are described and priced: its attributes and pricing mode.
/// </summary>
public class GoodsCategoryConfig : BaseEntityWithKey<int>
{
    public int CategoryId { get; set; }
    public GoodsPricingMode PricingMode { get; set; }
    public bool IsActive { get; set; }
    public string? Note { get; set; }
    public virtual Category? Category { get; set; }
    public virtual ICollection<GoodsCategoryAttribute> Attributes { get; set; } = new List<GoodsCategoryAttribute>();
}
