/*
 * Holds one ad as a plain data row under an ad group, with its approval status, sync state and
 * last platform payloads as text. It may also link to the AdsCreative it was built from.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>An ad of an ad group; AdsCreativeId is set when the ad was built from a creative here.</summary>
public class AdsItem : BaseEntityWithKey<Guid>
{
    public Guid AdsGroupId { get; set; }
    public AdsGroup AdsGroup { get; set; }
    /// <summary>
    /// The campaign and account are held as bare ids with no navigation properties, so they must be
    /// kept equal to the group's own AdsCampaignId and AdsAccountId.
    /// </summary>
    public Guid AdsCampaignId { get; set; }
    public int AdsAccountId { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public string? Name { get; set; }
    public string? AdType { get; set; }
    public AdsEntityStatus Status { get; set; }
    public AdsSyncStatus SyncStatus { get; set; }
    public string? ApprovalStatus { get; set; }
    public Guid? AdsCreativeId { get; set; }
    public AdsCreative AdsCreative { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? OutOfSyncDetailJson { get; set; }
    public string? LastErrorMessage { get; set; }
    public string? RawResponseJson { get; set; }
    public string? PlatformPayloadJson { get; set; }
}
