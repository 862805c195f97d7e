using Lada.Framework.Data.Enums;

namespace Lada.Framework.DTO.Results.Media;

/// <summary>
/// Outcome of storing an uploaded document: where it now lies (SystemPath, below the media root),
/// its URL, and the Media row written for it when one was asked for.
/// </summary>
public class DocumentProcessResult : BaseResult
{
    public string? SystemPath { get; set; }
    public string? Url { get; set; }
    public string? FileName { get; set; }
    public long FileSize { get; set; }
    public DocumentFormat Format { get; set; }
    public Guid? MediaId { get; set; }
}
