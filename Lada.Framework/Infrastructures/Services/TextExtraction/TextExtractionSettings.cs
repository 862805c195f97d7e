namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>Settings of document text extraction (section "TextExtractionSettings").</summary>
public class TextExtractionSettings
{
    /// <summary>Largest file read, in bytes.</summary>
    public long MaxFileSizeBytes { get; set; } = 20 * 1024 * 1024;

    /// <summary>Pages read when the caller gives no limit.</summary>
    public int DefaultMaxPages { get; set; } = 50;
}
