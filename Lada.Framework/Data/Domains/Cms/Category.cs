using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A CMS category (of posts, products or places, by ContentType), in a tree through ParentId.
/// </summary>
public class Category : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public int DisplayOrder { get; set; }
    public int ParentId { get; set; }
    public int? UrlRecordId { get; set; }
    public bool IsFeatured { get; set; }
    public ContentType ContentType { get; set; }
    public string? Icon { get; set; }
    /// <summary>Code of the content-store category the AI writer files articles under.</summary>
    public string? ContentCategoryCode { get; set; }
    public int? GoodsCategoryId { get; set; }
    public virtual UrlRecord? UrlRecord { get; set; }
}
