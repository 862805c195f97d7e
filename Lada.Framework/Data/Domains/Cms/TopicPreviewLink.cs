using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A link that shows a topic draft before it is published.
/// </summary>
public class TopicPreviewLink : BaseEntityWithKey<int>
{
    public int TopicId { get; set; }
    /// <summary>SHA-256 of the preview token; the token itself is only handed out.</summary>
    public string? TokenHash { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public virtual Topic? Topic { get; set; }
}
