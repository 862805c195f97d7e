/*
 * Holds one day of metrics for one entity at a given level, with its counts, cost, conversions and
 * rates. It is a plain data holder.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

public class AdsMetricDailyItem
{
    public Guid Id { get; set; }
    public AdsMetricLevel Level { get; set; }
    public string LevelStr { get; set; } = string.Empty;
    /// <summary>
    /// The entity this row belongs to; read it together with Level.
    /// </summary>
    public Guid EntityId { get; set; }
    public DateOnly Date { get; set; }
    public AdsPlatform Platform { get; set; }
    public int AdsAccountId { get; set; }
    public string? ExternalId { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Cost { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Conversions { get; set; }
    public decimal ConversionValue { get; set; }
    /// <summary>
    /// Ctr and Cpc are stored, not computed from Clicks, Impressions and Cost here.
    /// </summary>
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public long VideoViews { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
}
