using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Results.Media;
using Microsoft.AspNetCore.Http;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Stores uploaded media on the local disk and turns stored paths back into URLs.
/// </summary>
public interface IUnifiedMediaService
{
    /// <summary>Validates, resizes for its use (imageType) and stores an uploaded image.</summary>
    Task<MediaProcessResult> ProcessImageAsync(IFormFile file, ImageType imageType);

    /// <summary>The public URL of a stored file; empty for an empty path.</summary>
    Task<string> GetUrlBySystemPathAsync(string systemPath);
}
