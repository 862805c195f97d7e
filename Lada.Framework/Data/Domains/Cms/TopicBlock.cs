using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A draft content block of a topic page.
/// </summary>
public class TopicBlock : BaseEntityWithKey<int>
{
    public int TopicId { get; set; }
    public ProductBlockType BlockType { get; set; }
    public string? Title { get; set; }
    public string? Payload { get; set; }
    public int SortOrder { get; set; }
    public virtual Topic? Topic { get; set; }
}
