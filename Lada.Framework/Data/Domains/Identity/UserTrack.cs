using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Identity;

/// <summary>One audit entry of an action done to or by a user; DataBefore and DataAfter hold the state around the change.</summary>
public class UserTrack : BaseEntityWithKey<Guid>
{
    public int UserId { get; set; }
    public UserTrackAction Action { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public decimal? Amount { get; set; }
    public string? DataBefore { get; set; }
    public string? DataAfter { get; set; }
    public ActionSource ActionSource { get; set; }
}
