using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// Search analytics of a day (clicks, impressions, position) at one level.
/// </summary>
public class SearchMetricDaily : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public SearchMetricLevel Level { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>Hash of the row's dimensions (level, page, query), unique with Engine and Date.</summary>
    public string? DimensionHash { get; set; }
    public string? Url { get; set; }
    public string? UrlNormalized { get; set; }
    public string? Query { get; set; }
    public long Clicks { get; set; }
    public long Impressions { get; set; }
    /// <summary>Average position times impressions, so positions can be summed and averaged again.</summary>
    public decimal PositionWeighted { get; set; }
}
