using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Tag of a post.
/// </summary>
public class PostTag : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public int TagId { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Post? Post { get; set; }
    public virtual Tag? Tag { get; set; }
}
