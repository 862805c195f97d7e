/*
 * Bundles a campaign with its groups, a metric summary and capability flags for keyword handling,
 * so one object can describe a campaign view.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsCampaignDetailItem
{
    public AdsCampaignItem Campaign { get; set; } = new();
    public List<AdsGroupItem> Groups { get; set; } = [];
    /// <summary>
    /// Null until assigned, unlike Campaign and Groups, which start as new empty values.
    /// </summary>
    public AdsMetricSummaryItem Summary { get; set; } = null!;
    public bool CanFetchKeywords { get; set; }
    public bool CanEditKeywords { get; set; }
    public bool SupportsNegativeKeywords { get; set; }
    public bool SupportsCampaignLevelNegativeKeywords { get; set; }
}
