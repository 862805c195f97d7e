using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.InternalNews;

/// <summary>
/// A draft content block of an internal news post.
/// </summary>
public class InternalNewsBlock : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public ProductBlockType BlockType { get; set; }
    public string? Title { get; set; }
    public string? Payload { get; set; }
    public int SortOrder { get; set; }
    public int? FileId { get; set; }
    public virtual InternalNewsPost? Post { get; set; }
}
