using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Category of a product.
/// </summary>
public class ProductCategory : BaseEntityWithKey<int>
{
    public int ProductId { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Product? Product { get; set; }
    public virtual Category? Category { get; set; }
}
