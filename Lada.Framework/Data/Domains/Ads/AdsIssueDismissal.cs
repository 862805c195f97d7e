using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>A user's choice to hide one issue of one entity until it expires or its fingerprint changes.</summary>
public class AdsIssueDismissal : BaseEntityWithKey<int>
{
    public AdsIssueType IssueType { get; set; }
    public AdsIssueEntityType EntityType { get; set; }
    public string EntityId { get; set; }
    public string Fingerprint { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset DismissedAt { get; set; }
    public int DismissedBy { get; set; }
    public string DismissedByUserName { get; set; }
}
