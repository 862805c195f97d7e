/*
 * Holds one day of metrics for one entity as a plain data row. EntityId is a Guid with no
 * navigation property, so Level is the only field that tells which kind of entity it refers to.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Ads;

/// <summary>One day of platform metrics for one entity (account, campaign, group, ad or keyword).</summary>
public class AdsMetricDaily : BaseEntityWithKey<Guid>
{
    public AdsMetricLevel Level { get; set; }
    public Guid EntityId { get; set; }
    public DateOnly Date { get; set; }
    public AdsPlatform Platform { get; set; }
    public int AdsAccountId { get; set; }
    public string? ExternalId { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    /// <summary>
    /// Cost, Conversions and ConversionValue are decimals, while Impressions, Clicks and VideoViews
    /// are longs, so fractional conversions and large counts both fit.
    /// </summary>
    public decimal Cost { get; set; }
    public string? CurrencyCode { get; set; }
    public decimal Conversions { get; set; }
    public decimal ConversionValue { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public long VideoViews { get; set; }
    public DateTimeOffset? LastSyncedAt { get; set; }
    public string? RawResponseJson { get; set; }
}
