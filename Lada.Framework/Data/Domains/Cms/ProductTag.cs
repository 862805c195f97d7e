using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Tag of a product.
/// </summary>
public class ProductTag : BaseEntityWithKey<int>
{
    public int ProductId { get; set; }
    public int TagId { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Tag? Tag { get; set; }
}
