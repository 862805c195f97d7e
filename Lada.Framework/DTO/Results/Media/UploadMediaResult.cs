namespace Lada.Framework.DTO.Results.Media;

/// <summary>Answer of a file upload (any kind): where it is stored and its URL.</summary>
public class UploadMediaResult : BaseResult
{
    public string? Url { get; set; }
    public string? SystemPath { get; set; }
    public string? FileName { get; set; }
    public long FileSize { get; set; }
}
