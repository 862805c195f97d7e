using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A tag of posts, products and job posts.
/// </summary>
public class Tag : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public virtual UrlRecord? UrlRecord { get; set; }
}
