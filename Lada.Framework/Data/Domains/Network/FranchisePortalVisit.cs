/*
 * Records one portal session opened with an access code: its start, last activity, optional end,
 * and the client's IP address and user agent.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

/// <summary>Một phiên khách mở cổng bằng mã truy cập.</summary>
public class FranchisePortalVisit : BaseEntityWithKey<int>
{
    /// <summary>
    /// Id of the access code; portal events and chat messages point back to a visit through their
    /// VisitId.
    /// </summary>
    public int AccessCodeId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset LastSeenAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
}
