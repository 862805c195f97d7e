using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.InternalNews;

/// <summary>
/// That a user read (and maybe acknowledged) a post; one row a post and user.
/// </summary>
public class InternalNewsRead : BaseEntityWithKey<int>
{
    public int PostId { get; set; }
    public int UserId { get; set; }
    public DateTimeOffset FirstReadAt { get; set; }
    public DateTimeOffset LastReadAt { get; set; }
    public DateTimeOffset? AcknowledgedAt { get; set; }
    public virtual InternalNewsPost? Post { get; set; }
}
