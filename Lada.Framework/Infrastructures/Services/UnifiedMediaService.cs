/*
 * Serves as a single entry point for media. Image work goes to IImageService, video work to
 * IVideoService, and plain file uploads and URL lookups to a MediaStorage built here from
 * MediaProcessingSettings and the optional app config service. The list methods handle their items
 * one after another, awaiting each, and return results in input order; a null list yields an empty
 * one.
 */
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Models.Media;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Lada.Framework.Infrastructures.Services;

public class UnifiedMediaService : IUnifiedMediaService
{
    private readonly IImageService _imageService;
    private readonly IVideoService _videoService;
    private readonly IRepository<Media> _mediaRepository;
    private readonly MediaStorage _storage;

    public UnifiedMediaService(IImageService imageService, IVideoService videoService,
        IRepository<Media> mediaRepository, IOptions<MediaProcessingSettings> settings,
        IAppConfigService? appConfigService = null)
    {
        _imageService = imageService;
        _videoService = videoService;
        _mediaRepository = mediaRepository;
        // Built per instance; VideoService builds its own from the same settings.
        _storage = new MediaStorage(settings.Value, appConfigService);
    }

    public Task<MediaProcessResult> ProcessImageAsync(IFormFile file, ImageType imageType)
        => _imageService.ProcessImageAsync(file, imageType);

    public async Task<List<MediaProcessResult>> ProcessMultipleImagesAsync(List<IFormFile> files, ImageType imageType)
    {
        var results = new List<MediaProcessResult>();
        foreach (var file in files ?? [])
        {
            // One file's result does not stop the loop unless the call throws.
            results.Add(await _imageService.ProcessImageAsync(file, imageType));
        }
        return results;
    }

    public Task<MediaProcessResult> ProcessImageWithDatabaseAsync(IFormFile file, ImageSaveOptions options)
        => _imageService.ProcessImageWithDatabaseAsync(file, options);

    public Task<bool> ValidateImageAsync(IFormFile file) => _imageService.ValidateImageAsync(file);

    public Task<bool> ValidateVideoAsync(IFormFile file) => _videoService.ValidateVideoAsync(file);

    public Task<MediaProcessResult> ProcessVideoAsync(IFormFile file, VideoType videoType)
        => _videoService.ProcessVideoAsync(file, videoType);

    public async Task<MediaType?> DetectAndValidateMediaTypeAsync(IFormFile file)
    {
        // Images are tried first, so a file that both validators accept counts as an image; null
        // means neither accepted it.
        if (await _imageService.ValidateImageAsync(file)) return MediaType.Image;
        if (await _videoService.ValidateVideoAsync(file)) return MediaType.Video;
        return null;
    }

    public async Task<UploadPictureResult> UploadPictureAsync(IFormFile file, string picType)
    {
        // Parsing ignores case and falls back to General for unknown names; numeric strings also
        // parse, even to undefined values.
        var imageType = Enum.TryParse<ImageType>(picType, true, out var parsed) ? parsed : ImageType.General;
        var result = await _imageService.ProcessImageWithDatabaseAsync(file, new ImageSaveOptions
        {
            ImageType = imageType,
            SaveToDatabase = true
        });
        // A result without a MediaId reports Guid.Empty as its Id.
        return new UploadPictureResult
        {
            Id = result.MediaId ?? Guid.Empty,
            Url = result.Url,
            Result = result.Result,
            Message = result.Message
        };
    }

    public async Task<UploadMediaResult> UploadMediaAsync(IFormFile file)
    {
        if (file == null || file.Length == 0)
            return new UploadMediaResult { Result = Result.Invalid, Message = "Không có file được upload" };
        // The limit is shown in whole megabytes, by integer division.
        if (file.Length > _storage.MaxFileSizeBytes)
            return new UploadMediaResult { Result = Result.Invalid, Message = $"File vượt quá dung lượng cho phép ({_storage.MaxFileSizeBytes / 1024 / 1024} MB)" };

        // The whole file is held in memory before writing. The stored path keeps the client's
        // extension under the "files" area, and FileName is returned as the client sent it.
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        var systemPath = MediaStorage.NewSystemPath("files", Path.GetExtension(file.FileName));
        await _storage.WriteAsync(systemPath, memory.ToArray());

        return new UploadMediaResult
        {
            Result = Result.Success,
            Message = "Upload thành công",
            SystemPath = systemPath,
            Url = await _storage.UrlAsync(systemPath),
            FileName = file.FileName,
            FileSize = file.Length
        };
    }

    public Task<string> GetUrlBySystemPathAsync(string systemPath) => _storage.UrlAsync(systemPath);

    public async Task<List<string>> GetUrlsBySystemPathsAsync(List<string> systemPaths)
    {
        var urls = new List<string>();
        foreach (var path in systemPaths ?? [])
        {
            urls.Add(await _storage.UrlAsync(path));
        }
        return urls;
    }

    public async Task<List<MediaProcessResult>> SaveOrderTrackMediaAsync(List<IFormFile> files, Guid orderTrackId,
        int orderId, string orderCode, int updatedBy, string updatedByUserName)
    {
        var results = new List<MediaProcessResult>();
        // DisplayOrder counts from 0 in list order and advances even when a file fails. For
        // example, three files with the second rejected keep orders 0 and 2.
        var order = 0;
        foreach (var file in files ?? [])
        {
            // The creator and the updater are the same user, and both the alt text and the caption
            // carry the order code.
            var result = await _imageService.ProcessImageWithDatabaseAsync(file, new ImageSaveOptions
            {
                ImageType = ImageType.OrderPicture,
                SaveToDatabase = true,
                OrderId = orderId,
                OrderTrackId = orderTrackId,
                DisplayOrder = order++,
                AltText = $"Ảnh đơn hàng {orderCode}",
                Caption = $"Ảnh đơn hàng {orderCode}",
                CreatedBy = updatedBy,
                CreatedByUserName = updatedByUserName,
                UpdatedBy = updatedBy,
                UpdatedByUserName = updatedByUserName
            });
            results.Add(result);
        }
        return results;
    }
}
