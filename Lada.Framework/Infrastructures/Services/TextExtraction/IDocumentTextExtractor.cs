using Lada.Framework.DTO.TextExtraction;

namespace Lada.Framework.Infrastructures.Services.TextExtraction;

/// <summary>Reads the text of an uploaded document (PDF text layer, Word, Excel, plain text).</summary>
public interface IDocumentTextExtractor
{
    Task<DocumentTextExtractionResult> ExtractAsync(byte[] content, string fileName, TextExtractionOptions? options = null,
        CancellationToken cancellationToken = default);

    Task<DocumentTextExtractionResult> ExtractAsync(Stream content, string fileName, TextExtractionOptions? options = null,
        CancellationToken cancellationToken = default);
}
