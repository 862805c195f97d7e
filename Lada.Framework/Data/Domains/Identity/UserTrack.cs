using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>An audit entry of an action on a user's account (deposits and the like).</summary>
public class UserTrack : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public UserTrackAction Action { get; set; }
    public string Description { get; set; } = "";
    public string Note { get; set; } = "";
    public decimal? Amount { get; set; }
    public string? DataBefore { get; set; }
    public string? DataAfter { get; set; }
    public ActionSource ActionSource { get; set; }
}
