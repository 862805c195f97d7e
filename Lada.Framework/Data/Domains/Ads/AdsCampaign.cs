using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>A campaign of an ad account; ExternalId is empty until it is published.</summary>
public class AdsCampaign : BaseEntityWithKey<Guid>
{
    public int AdsAccountId { get; set; }
    public AdsAccount AdsAccount { get; set; }
    /// <summary>Connection of the account, kept on the campaign so lists filter by it without a join.</summary>
    public int AdsConnectionId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public string Name { get; set; }
    public AdsObjective Objective { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public AdsBudgetType BudgetType { get; set; }
    public decimal BudgetAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public string? BiddingStrategy { get; set; }
    public string? ExternalBudgetId { get; set; }
    public DateOnly? StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
    public string? ChannelType { get; set; }
    public string? ChannelSubType { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? OutOfSyncDetailJson { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? RawResponseJson { get; set; }
    public string? PlatformPayloadJson { get; set; }
    public ICollection<AdsGroup> Groups { get; set; } = new List<AdsGroup>();
}
