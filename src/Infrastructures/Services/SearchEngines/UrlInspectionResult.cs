namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
/// <summary>
/// Kết quả inspection — map từ Inspection API response.
/// </summary>
public sealed class UrlInspectionResult
{
    /// <summary>
    /// Text fields default to empty rather than null, so a field missing from the API response
    /// reads as empty and callers need no null check.
    /// </summary>
    public string Verdict { get; set; } = string.Empty;
    public string CoverageState { get; set; } = string.Empty;
    public string IndexingState { get; set; } = string.Empty;
    public string RobotsTxtState { get; set; } = string.Empty;
    public string PageFetchState { get; set; } = string.Empty;
    public DateTimeOffset? LastCrawlTime { get; set; }

    /// <summary>Bot coi URL này là canonical gì — có thể khác với URL bạn submit.</summary>
    public string? GoogleCanonical { get; set; }
    public string? UserCanonical { get; set; }

    public string? RichResultsVerdict { get; set; }
    public bool? InSitemapPerEngine { get; set; }

    /// <summary>
    /// The raw response is kept as well, so fields not mapped here can still be read later.
    /// </summary>
    public string RawJson { get; set; } = string.Empty;
}
