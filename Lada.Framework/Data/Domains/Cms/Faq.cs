using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>A question (Name) and its answer shown under a post, as schema.org FAQPage names them.</summary>
public class Faq : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public string? Name { get; set; }
    public string? AcceptedAnswer { get; set; }
    public int DisplayOrder { get; set; }
    public virtual Post? Post { get; set; }
}
