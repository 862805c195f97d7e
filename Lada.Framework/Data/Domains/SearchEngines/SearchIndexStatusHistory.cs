using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// A change of a URL index state, kept for the trend.
/// </summary>
public class SearchIndexStatusHistory : BaseEntityWithKey<Guid>
{
    public SearchEngine Engine { get; set; }
    public Guid SearchUrlId { get; set; }
    public string? CoverageState { get; set; }
    public string? Verdict { get; set; }
    public DateTimeOffset? LastCrawlTime { get; set; }
    public DateTimeOffset ChangedAt { get; set; }
    public virtual SearchUrl? SearchUrl { get; set; }
}
