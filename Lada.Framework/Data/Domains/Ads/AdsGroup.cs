/*
 * Holds one ad group as a plain data row under a campaign and an account, with its own bid, an
 * optional budget, its sync state and the last platform payloads as JSON text. The group's ads
 * hang off Items and its keywords off Keywords.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>An ad group (ad set) of a campaign.</summary>
public class AdsGroup : BaseEntityWithKey<Guid>
{
    public Guid AdsCampaignId { get; set; }
    public AdsCampaign AdsCampaign { get; set; }
    public int AdsAccountId { get; set; }
    public AdsAccount AdsAccount { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public string Name { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public decimal? CpcBid { get; set; }
    public string? CurrencyCode { get; set; }
    public string? BiddingStrategy { get; set; }
    public string? GroupType { get; set; }
    /// <summary>
    /// BudgetType and BudgetAmount are nullable here, unlike on AdsCampaign, so a group can have no
    /// budget of its own.
    /// </summary>
    public AdsBudgetType? BudgetType { get; set; }
    public decimal? BudgetAmount { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? OutOfSyncDetailJson { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? RawResponseJson { get; set; }
    public string? PlatformPayloadJson { get; set; }
    public ICollection<AdsItem> Items { get; set; } = new List<AdsItem>();
    public ICollection<AdsKeyword> Keywords { get; set; } = new List<AdsKeyword>();
}
