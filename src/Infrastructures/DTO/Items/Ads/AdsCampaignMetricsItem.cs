/*
 * Holds campaign-level metric totals and can be built from an AdsMetricSummaryItem by copying its
 * fields one for one.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsCampaignMetricsItem
{
    public decimal Cost { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public decimal Conversions { get; set; }
    public decimal Cpa { get; set; }
    public string? CurrencyCode { get; set; }
    public bool IsMixedCurrency { get; set; }

    /// <summary>
    /// Copies the nine values into a new instance, so later changes to summary do not reach the
    /// result; a null summary throws NullReferenceException on the first read.
    /// </summary>
    public static AdsCampaignMetricsItem FromSummary(AdsMetricSummaryItem summary)
    {
        return new AdsCampaignMetricsItem
        {
            Cost = summary.Cost,
            Impressions = summary.Impressions,
            Clicks = summary.Clicks,
            Ctr = summary.Ctr,
            Cpc = summary.Cpc,
            Conversions = summary.Conversions,
            Cpa = summary.Cpa,
            CurrencyCode = summary.CurrencyCode,
            IsMixedCurrency = summary.IsMixedCurrency
        };
    }
}
