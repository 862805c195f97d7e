namespace Lada.Framework.DTO.Results.Media;

/// <summary>
/// Outcome of storing an uploaded image or file: where it now lies (SystemPath, below the media
/// root), the URL it is served at, and the stored image size.
/// </summary>
public class MediaProcessResult : BaseResult
{
    public string? SystemPath { get; set; }
    public string? Url { get; set; }
    /// <summary>URL of the 1200x630 preview image made beside a cover (thumb) image; null for other uses.</summary>
    public string? OgImageUrl { get; set; }
    public string? FileName { get; set; }
    public Guid? MediaId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>Size in bytes of the stored file.</summary>
    public long FileSize { get; set; }
}
