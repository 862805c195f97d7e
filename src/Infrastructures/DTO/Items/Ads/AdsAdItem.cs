/*
 * Carries one ad with its parent group, campaign and account ids, its status, sync and approval
 * state, and its metric summary. The class is a plain data holder with no behaviour.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsAdItem
{
    public Guid Id { get; set; }
    public Guid AdsGroupId { get; set; }
    public string? AdsGroupName { get; set; }
    public Guid AdsCampaignId { get; set; }
    public int AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public string? Name { get; set; }
    public string? AdType { get; set; }
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    /// <summary>
    /// SyncStatus and Status are separate enums, each with its own string field that this class
    /// does not fill.
    /// </summary>
    public AdsSyncStatus SyncStatus { get; set; }
    public string SyncStatusStr { get; set; } = string.Empty;
    public string? ApprovalStatus { get; set; }
    public string ApprovalStatusStr { get; set; } = string.Empty;
    public Guid? AdsCreativeId { get; set; }
    public string? AdsCreativeName { get; set; }
    public bool IsManagedByLada { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    /// <summary>
    /// Starts as null despite the non-nullable type, so the builder must assign a summary before
    /// anything reads or serializes it.
    /// </summary>
    public AdsMetricSummaryItem Metrics { get; set; } = null!;
}
