using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.SearchEngines;

/// <summary>
/// Crawler visits of a path in a day.
/// </summary>
public class BotVisitDaily : BaseEntityWithKey<int>
{
    public DateOnly Date { get; set; }
    /// <summary>Crawler name (Googlebot, bingbot ...).</summary>
    public string? Bot { get; set; }
    public string? Path { get; set; }
    public int Hits { get; set; }
    public int HitsOk { get; set; }
    public int HitsError { get; set; }
    public int LastStatusCode { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public bool InSitemap { get; set; }
}
