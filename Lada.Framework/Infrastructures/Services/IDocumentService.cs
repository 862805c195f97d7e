using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Models.Media;
using Lada.Framework.DTO.Results.Media;
using Microsoft.AspNetCore.Http;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Stores uploaded documents (PDF, Word, Excel) on the local media disk, beside the images of
/// <see cref="IUnifiedMediaService"/>.
/// </summary>
public interface IDocumentService
{
    /// <summary>Validates the file against the format (Unknown: any known format) and stores it.</summary>
    Task<DocumentProcessResult> ProcessDocumentAsync(IFormFile file, DocumentType documentType, DocumentFormat documentFormat);

    /// <summary>Stores the file and, when the options ask for it, writes its Media row.</summary>
    Task<DocumentProcessResult> ProcessAndSaveAsync(IFormFile file, DocumentSaveOptions options);

    /// <summary>The public URL of a stored file; empty for an empty path.</summary>
    Task<string> GetUrlBySystemPath(string? systemPath);
}
