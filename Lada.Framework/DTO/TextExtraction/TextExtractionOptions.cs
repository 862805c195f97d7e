namespace Lada.Framework.DTO.TextExtraction;

/// <summary>Limits of one extraction.</summary>
public class TextExtractionOptions
{
    /// <summary>Pages read at most (PDF); null reads them all.</summary>
    public int? MaxPages { get; set; }

    /// <summary>Characters kept at most; null keeps all.</summary>
    public int? MaxChars { get; set; }
}
