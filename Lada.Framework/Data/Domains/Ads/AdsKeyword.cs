/*
 * Holds one keyword as a plain data row under a campaign and, when AdsGroupId is set, under one of
 * that campaign's ad groups. It stores the match type, an optional bid, the quality score and the
 * last platform payload as text.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>A keyword of a campaign (AdsGroupId empty) or of an ad group; negative keywords exclude searches.</summary>
public class AdsKeyword : BaseEntityWithKey<Guid>
{
    public Guid AdsCampaignId { get; set; }
    public AdsCampaign AdsCampaign { get; set; }
    public Guid? AdsGroupId { get; set; }
    public AdsGroup AdsGroup { get; set; }
    public int AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    /// <summary>
    /// Level records the keyword's level as an AdsEntityLevel value next to the nullable
    /// AdsGroupId, so the two must describe the same level.
    /// </summary>
    public AdsEntityLevel Level { get; set; }
    public bool IsNegative { get; set; }
    public string Text { get; set; }
    public AdsKeywordMatchType MatchType { get; set; }
    public decimal? CpcBid { get; set; }
    public string? CurrencyCode { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public string? ApprovalStatus { get; set; }
    public int? QualityScore { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? OutOfSyncDetailJson { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? RawResponseJson { get; set; }
}
