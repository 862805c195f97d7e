namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

/// <summary>
/// One point of the metrics chart: a day, week or month bucket starting at Date. Ctr and Cpc are
/// worked out from the bucket's summed counts.
/// </summary>
public class AdsMetricTimeSeriesItem
{
    public DateOnly Date { get; set; }
    public string Label { get; set; } = string.Empty;
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Cost { get; set; }
    public decimal Conversions { get; set; }
    public decimal ConversionValue { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
}
