using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// A stored CV: its original name, path below the web root, size, content type and URL.
/// </summary>
public class CvUploadResult : BaseResult
{
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    public long FileSize { get; set; }
    public string? FileType { get; set; }
    public string? FileUrl { get; set; }
    public DateTimeOffset? UploadedTime { get; set; }
}
