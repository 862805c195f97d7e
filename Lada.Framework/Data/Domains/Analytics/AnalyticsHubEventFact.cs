namespace Lada.Framework.Data.Domains.Analytics;

/// <summary>
/// One arrival (den) at or departure (di) from a hub (analytics.HubEventFact). DwellHours is set on
/// an arrival closed by a departure; LeftForDelivery on an arrival closed by a delivery assignment.
/// </summary>
public class AnalyticsHubEventFact
{
    public long Id { get; set; }
    public DateOnly EventDate { get; set; }
    public int AgencyId { get; set; }
    /// <summary>1 = agency written on the log; 2 = the actor's current agency.</summary>
    public byte AgencyBasis { get; set; }
    public string Direction { get; set; }
    public int OrderId { get; set; }
    public int SourceAgencyId { get; set; }
    public int DestAgencyId { get; set; }
    public decimal? ChargeWeightKg { get; set; }
    public decimal? DwellHours { get; set; }
    public bool LeftForDelivery { get; set; }
    public DateTimeOffset LoadedAt { get; set; }
}
