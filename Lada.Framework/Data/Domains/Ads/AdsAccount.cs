/*
 * Holds one ad account as a plain data row with the audit fields of BaseEntityWithKey. It points
 * up to its owning connection through both AdsConnectionId and the AdsConnection navigation
 * property, and down to its campaigns through Campaigns.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>An ad account on a platform, reached through one connection.</summary>
public class AdsAccount : BaseEntityWithKey<int>
{
    public int AdsConnectionId { get; set; }
    public AdsConnection AdsConnection { get; set; }
    public AdsPlatform Platform { get; set; }
    public string ExternalId { get; set; }
    public string Name { get; set; }
    public string? CurrencyCode { get; set; }
    public string? TimeZone { get; set; }
    public bool IsManager { get; set; }
    public bool IsTestAccount { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public bool IsActive { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? PlatformPayloadJson { get; set; }
    /// <summary>
    /// Starts as an empty list, so campaigns can be added to a new account without a null check.
    /// </summary>
    public ICollection<AdsCampaign> Campaigns { get; set; } = new List<AdsCampaign>();
}
