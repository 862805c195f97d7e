/*
 * Describes one keyword or negative keyword, with its scope, match type, bid, status, sync and
 * approval state, quality score and metrics. It is a plain data holder; every display string is
 * set by the builder.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsKeywordItem
{
    public Guid Id { get; set; }
    public Guid AdsCampaignId { get; set; }
    public string? AdsCampaignName { get; set; }
    /// <summary>
    /// Nullable, unlike AdsCampaignId, so a keyword can carry no group id.
    /// </summary>
    public Guid? AdsGroupId { get; set; }
    public string? AdsGroupName { get; set; }
    public int AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public AdsEntityLevel Level { get; set; }
    public string LevelStr { get; set; } = string.Empty;
    /// <summary>
    /// KindStr is a separate string that this class does not derive from IsNegative.
    /// </summary>
    public bool IsNegative { get; set; }
    public string KindStr { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public AdsKeywordMatchType MatchType { get; set; }
    public string MatchTypeStr { get; set; } = string.Empty;
    /// <summary>
    /// Not built from Text and MatchType here; the builder must set it.
    /// </summary>
    public string DisplayText { get; set; } = string.Empty;
    public decimal? CpcBid { get; set; }
    /// <summary>
    /// Non-null even when CpcBid is null, so a missing bid is shown by whatever string the builder
    /// puts here.
    /// </summary>
    public string CpcBidStr { get; set; } = string.Empty;
    public string? CurrencyCode { get; set; }
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public AdsSyncStatus SyncStatus { get; set; }
    public string SyncStatusStr { get; set; } = string.Empty;
    public string? ApprovalStatus { get; set; }
    public int? QualityScore { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    /// <summary>
    /// Null until assigned, so it must be set before being read.
    /// </summary>
    public AdsMetricSummaryItem Metrics { get; set; } = null!;
}
