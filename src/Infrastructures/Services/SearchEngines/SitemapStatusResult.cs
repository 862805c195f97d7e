namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;
/// <summary>
/// Kết quả trạng thái sitemap — map từ Sitemaps API response.
/// </summary>
public sealed class SitemapStatusResult
{
    public DateTimeOffset? LastSubmitted { get; set; }
    public DateTimeOffset? LastDownloaded { get; set; }
    /// <summary>
    /// Errors and Warnings are plain counts that default to zero, so zero also covers a response
    /// that carried no counts.
    /// </summary>
    public bool IsPending { get; set; }
    public int Errors { get; set; }
    public int Warnings { get; set; }
    public int? UrlCountSubmitted { get; set; }
    public string RawJson { get; set; } = string.Empty;
}
