/*
 * Describes one ad group, with its campaign and account links, status and sync state, optional bid
 * and currency, and child counts. It is a plain data holder.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsGroupItem
{
    public Guid Id { get; set; }
    public Guid AdsCampaignId { get; set; }
    public string? AdsCampaignName { get; set; }
    public string? BiddingStrategy { get; set; }
    public int AdsAccountId { get; set; }
    public string? AdsAccountName { get; set; }
    public AdsPlatform Platform { get; set; }
    public string? ExternalId { get; set; }
    public string Name { get; set; } = string.Empty;
    public AdsEntityStatus Status { get; set; }
    public string StatusStr { get; set; } = string.Empty;
    public AdsSyncStatus SyncStatus { get; set; }
    public string SyncStatusStr { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a group can carry no bid; pair it with CurrencyCode when reading it.
    /// </summary>
    public decimal? CpcBid { get; set; }
    public string? CurrencyCode { get; set; }
    public string? GroupType { get; set; } // Tùy thuộc vào từng platform, chỉ có tính chất chỉ định
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? LastErrorMessage { get; set; }
    /// <summary>
    /// AdCount, KeywordCount and NegativeKeywordCount are stored counts that stay at 0 unless set.
    /// </summary>
    public int AdCount { get; set; }
    public int KeywordCount { get; set; }
    public int NegativeKeywordCount { get; set; }
}
