using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Models.Media;
using Lada.Framework.DTO.Results.Media;
using Microsoft.AspNetCore.Http;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Checks, resizes and stores uploaded images on the local disk.</summary>
public interface IImageService
{
    /// <summary>True when the file is a readable image of an accepted format within the size limit.</summary>
    Task<bool> ValidateImageAsync(IFormFile file);

    /// <summary>Stores the image resized for its use (as WebP; Origin keeps the file as sent). No Media row.</summary>
    Task<MediaProcessResult> ProcessImageAsync(IFormFile file, ImageType imageType);

    /// <summary>As ProcessImageAsync, and writes a Media row when the options ask for it (MediaId).</summary>
    Task<MediaProcessResult> ProcessImageWithDatabaseAsync(IFormFile file, ImageSaveOptions options);

    /// <summary>
    /// Makes the 1200x630 JPEG used for link previews beside a stored WebP file
    /// ("name-og.jpg") and returns its URL; empty when the file can't be read.
    /// </summary>
    Task<string> GenerateOgImageFromWebpAsync(string webpFilePath);

    Task<string> GetUrlBySystemPathAsync(string systemPath);
}
