/*
 * Carries the context for a keyword view: the campaign and optional group, platform, account,
 * publish state, capability flags, keyword limit, pending change state and keyword counts.
 * AdsKeywordViewResult extends it with the keyword lists.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsKeywordContextResult
{
    public Guid AdsCampaignId { get; set; }
    public string? AdsCampaignName { get; set; }
    public Guid? AdsGroupId { get; set; }
    public string? AdsGroupName { get; set; }
    /// <summary>
    /// Written with its full namespace because this file has no using for it.
    /// </summary>
    public Lada.Framework.Data.Enums.AdsPlatform Platform { get; set; }
    public string? AccountName { get; set; }
    public string? CurrencyCode { get; set; }
    public bool IsCampaignPublished { get; set; }
    public bool IsGroupPublished { get; set; }
    public bool IsManagerAccount { get; set; }
    public bool CanFetchKeywords { get; set; }
    public bool CanEditKeywords { get; set; }
    public bool SupportsNegativeKeywords { get; set; }
    public bool SupportsCampaignLevelNegativeKeywords { get; set; }
    public bool SupportsValidateOnly { get; set; }
    /// <summary>
    /// A stored limit that stays at 0 unless set; nothing here enforces it.
    /// </summary>
    public int MaxKeywordsPerGroup { get; set; }
    public bool HasPendingChanges { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? SharedSetNote { get; set; }
    public int KeywordCount { get; set; }
    public int NegativeKeywordCount { get; set; }
    /// <summary>
    /// Kept apart from NegativeKeywordCount, so the two counts can describe different scopes.
    /// </summary>
    public int GroupLevelNegativeKeywordCount { get; set; }
}
