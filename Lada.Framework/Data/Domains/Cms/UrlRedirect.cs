using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Cms;

/// <summary>
/// A redirect of an old address of the public site.
/// </summary>
public class UrlRedirect : BaseEntityWithKey<int>
{
    public string? FromPath { get; set; }
    public string? ToUrl { get; set; }
    /// <summary>301 or 302.</summary>
    public int StatusCode { get; set; }
    public bool IsEnabled { get; set; }
    public string? Note { get; set; }
    public long HitCount { get; set; }
    public DateTimeOffset? LastHitAt { get; set; }
}
