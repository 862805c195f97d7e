namespace Lada.Framework.DTO.TextExtraction;

/// <summary>What an extraction read from a file.</summary>
public class DocumentTextExtractionResult
{
    public Result Result { get; set; }
    public string? Message { get; set; }
    public DocumentTextFormat Format { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool HasText => !string.IsNullOrWhiteSpace(Text);
    /// <summary>Whether the text came from OCR of page images rather than a text layer.</summary>
    public bool UsedOcr { get; set; }
    public List<ExtractedPage> Pages { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public TimeSpan Elapsed { get; set; }

    public static DocumentTextExtractionResult Fail(DocumentTextFormat format, string message) =>
        new() { Result = Result.Fail, Format = format, Message = message };
}
