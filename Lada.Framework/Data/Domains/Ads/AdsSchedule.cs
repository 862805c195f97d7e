/*
 * Holds one weekly window of a campaign's ad schedule as a plain data row. It gives a day of the
 * week, a start and an end as separate hour and minute fields, and an optional bid modifier.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>A weekly time window of a campaign's ad schedule, with its bid modifier (1 = no change).</summary>
public class AdsSchedule : BaseEntityWithKey<Guid>
{
    public Guid AdsCampaignId { get; set; }
    public int AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public DayOfWeek DayOfWeek { get; set; }
    /// <summary>
    /// For a window from 9:30 to 17:00, StartHour is 9, StartMinute 30, EndHour 17 and EndMinute 0.
    /// </summary>
    public int StartHour { get; set; }
    public int StartMinute { get; set; }
    public int EndHour { get; set; }
    public int EndMinute { get; set; }
    public decimal? BidModifier { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? RawResponseJson { get; set; }
}
