using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A content block of a product page.
/// </summary>
public class ProductBlock : BaseEntityWithKey<int>
{
    public int ProductId { get; set; }
    public ProductBlockType BlockType { get; set; }
    public string? Title { get; set; }
    /// <summary>Block content as JSON, shaped by BlockType.</summary>
    public string? Payload { get; set; }
    public int SortOrder { get; set; }
    public virtual Product? Product { get; set; }
}
