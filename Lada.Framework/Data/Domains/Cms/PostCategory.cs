using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// Category of a post.
/// </summary>
public class PostCategory : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public int CategoryId { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Post? Post { get; set; }
    public virtual Category? Category { get; set; }
}
