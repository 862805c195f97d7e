using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.InternalNews;

/// <summary>
/// A target (agency, unit, permission, user ...) a post is shown to.
/// </summary>
public class InternalNewsAudience : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public InternalNewsAudienceKind Kind { get; set; }
    public int? TargetId { get; set; }
    public bool IncludeChildren { get; set; }
    public virtual InternalNewsPost? Post { get; set; }
}
