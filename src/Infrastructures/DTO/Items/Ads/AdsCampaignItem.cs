/*
 * Describes one advertising campaign, with its account and connection ids and its objective,
 * status, sync state and budget. It also carries the dates, channel and error details and a group
 * count, plus a metrics block that AdsCampaignMetricsItem.FromSummary can build from a summary.
 * Each enum has a matching string field that this class does not fill, so callers must set both.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsCampaignItem
{
    public Guid Id { get; set; }
    public int AdsAccountId { get; set; }
    public string? AdsAccountName { get; set; }
    public int AdsConnectionId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string PlatformStr { get; set; } = string.Empty;
    public string? ExternalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public AdsObjective Objective { get; set; }
    public string ObjectiveStr { get; set; } = string.Empty;
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public AdsSyncStatus SyncStatus { get; set; }
    public string SyncStatusStr { get; set; } = string.Empty;
    public AdsBudgetType BudgetType { get; set; }
    public string BudgetTypeStr { get; set; } = string.Empty;
    /// <summary>
    /// A plain decimal whose meaning depends on BudgetType and CurrencyCode; nothing here checks
    /// that it is positive.
    /// </summary>
    public decimal BudgetAmount { get; set; }
    public string? CurrencyCode { get; set; }
    public string? BiddingStrategy { get; set; }
    public string? ExternalBudgetId { get; set; }
    public DateOnly? StartDate { get; set; }
    public DateOnly? EndDate { get; set; }
    public string? ChannelType { get; set; }
    public string? ChannelSubType { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    /// <summary>
    /// Held as a raw string; this class neither parses nor validates it.
    /// </summary>
    public string? OutOfSyncDetailJson { get; set; }
    public string? LastErrorMessage { get; set; }
    public int GroupCount { get; set; }
    public DateTimeOffset? CreatedTime { get; set; }
    /// <summary>
    /// Null until assigned; AdsCampaignMetricsItem.FromSummary can produce a value from an
    /// AdsMetricSummaryItem.
    /// </summary>
    public AdsCampaignMetricsItem Metrics { get; set; } = null!;
}
