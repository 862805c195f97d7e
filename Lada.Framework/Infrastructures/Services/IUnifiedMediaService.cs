using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.Models.Media;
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

    /// <summary>Stores each image on its own; one result a file, in the order given.</summary>
    Task<List<MediaProcessResult>> ProcessMultipleImagesAsync(List<IFormFile> files, ImageType imageType);

    /// <summary>Stores the image and, when the options ask for it, writes its Media row.</summary>
    Task<MediaProcessResult> ProcessImageWithDatabaseAsync(IFormFile file, ImageSaveOptions options);

    Task<bool> ValidateImageAsync(IFormFile file);

    Task<bool> ValidateVideoAsync(IFormFile file);

    Task<MediaProcessResult> ProcessVideoAsync(IFormFile file, VideoType videoType);

    /// <summary>Image or Video as the content shows; null when it is neither.</summary>
    Task<MediaType?> DetectAndValidateMediaTypeAsync(IFormFile file);

    /// <summary>Stores a picture for a use named by text (an ImageType name; unknown names mean General).</summary>
    Task<UploadPictureResult> UploadPictureAsync(IFormFile file, string picType);

    /// <summary>Stores any file (document, image, video) as sent.</summary>
    Task<UploadMediaResult> UploadMediaAsync(IFormFile file);

    /// <summary>The public URL of a stored file; empty for an empty path.</summary>
    Task<string> GetUrlBySystemPathAsync(string systemPath);

    /// <summary>The URLs of stored files, in the order of the paths.</summary>
    Task<List<string>> GetUrlsBySystemPathsAsync(List<string> systemPaths);

    /// <summary>
    /// Stores the photos of an order's tracking step (pickup, delivery ...) and writes a Media row
    /// for each, linked to the order and the step. One result a file.
    /// </summary>
    Task<List<MediaProcessResult>> SaveOrderTrackMediaAsync(List<IFormFile> files, Guid orderTrackId, int orderId,
        string orderCode, int updatedBy, string updatedByUserName);
}
