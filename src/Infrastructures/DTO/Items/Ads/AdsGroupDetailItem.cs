/*
 * Wraps a group with its parent campaign and account details and a set of capability flags, so one
 * object can describe a group detail view.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsGroupDetailItem
{
    /// <summary>
    /// Starts as a new empty group, so it is never null by default.
    /// </summary>
    public AdsGroupItem Group { get; set; } = new();

    public Guid AdsCampaignId { get; set; }
    public string? AdsCampaignName { get; set; }
    public AdsEntityStatus CampaignStatus { get; set; }
    public string CampaignStatusStr { get; set; } = string.Empty;
    public int AdsAccountId { get; set; }
    public string? AdsAccountName { get; set; }
    public AdsPlatform Platform { get; set; }
    public string PlatformStr { get; set; } = string.Empty;
    public string? CurrencyCode { get; set; }
    public bool IsManagerAccount { get; set; }
    /// <summary>
    /// These flags are stored values only; the class does not derive them from the group, campaign
    /// or platform.
    /// </summary>
    public bool IsGroupPublished { get; set; }
    public bool IsCampaignPublished { get; set; }
    public bool CanFetchAds { get; set; }
    public bool CanFetchKeywords { get; set; }
    public bool CanEditKeywords { get; set; }
    public bool SupportsNegativeKeywords { get; set; }
    public bool SupportsValidateOnly { get; set; }
    public bool CanChangeStatus { get; set; }
}
