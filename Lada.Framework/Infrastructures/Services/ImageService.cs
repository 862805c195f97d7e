/*
 * Checks, stores and registers uploaded images. Uploads are limited by size and extension and must
 * decode as an image. An Origin image is stored byte for byte, while other types are
 * auto-oriented, capped in width, stripped of metadata and re-encoded as WebP. Cover types also
 * get a 1200×630 JPEG preview next to the stored file, and the database variant adds a Media row
 * after a successful upload. Paths, URLs and the size limit all come from a MediaStorage built
 * from the settings.
 */
using ImageMagick;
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

public class ImageService : IImageService
{
    /// <summary>
    /// Compared against the lower-cased extension of the client's file name; the content is decoded
    /// afterwards anyway.
    /// </summary>
    private static readonly string[] AcceptedExtensions = [".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".heic", ".heif"];
    private const int OgWidth = 1200;
    private const int OgHeight = 630;

    private readonly MediaStorage _storage;
    private readonly IRepository<Media>? _mediaRepository;

    public ImageService(IOptions<MediaProcessingSettings> settings, IAppConfigService? appConfigService,
        IRepository<Media>? mediaRepository)
    {
        _storage = new MediaStorage(settings.Value, appConfigService);
        _mediaRepository = mediaRepository;
    }

    public async Task<bool> ValidateImageAsync(IFormFile file)
    {
        // Runs the same size and extension checks as ProcessImageAsync, but reports only true or
        // false, with no message.
        if (file == null || file.Length == 0 || file.Length > _storage.MaxFileSizeBytes) return false;
        if (!AcceptedExtensions.Contains(Path.GetExtension(file.FileName).ToLowerInvariant())) return false;
        try
        {
            var info = new MagickImageInfo(await ReadAsync(file));
            return info.Width > 0 && info.Height > 0;
        }
        catch (MagickException)
        {
            return false;
        }
    }

    public async Task<MediaProcessResult> ProcessImageAsync(IFormFile file, ImageType imageType)
    {
        if (file == null || file.Length == 0)
            return new MediaProcessResult { Result = Result.Invalid, Message = "Không có file được upload" };
        if (file.Length > _storage.MaxFileSizeBytes)
            return new MediaProcessResult { Result = Result.Invalid, Message = $"File vượt quá dung lượng cho phép ({_storage.MaxFileSizeBytes / 1024 / 1024} MB)" };
        if (!AcceptedExtensions.Contains(Path.GetExtension(file.FileName).ToLowerInvariant()))
            return new MediaProcessResult { Result = Result.Invalid, Message = "Định dạng ảnh không được hỗ trợ" };

        var bytes = await ReadAsync(file);
        byte[] stored;
        string extension;
        int width, height;
        try
        {
            // Decoding here happens for every type, so a file with an accepted extension but
            // invalid content is refused even for Origin.
            using var image = new MagickImage(bytes);
            if (imageType == ImageType.Origin)
            {
                // The original is kept byte for byte (proof photos must stay unaltered).
                stored = bytes;
                // The extension keeps the case the client sent.
                extension = Path.GetExtension(file.FileName);
            }
            else
            {
                // Orientation is fixed before the width test, so a rotated photo is measured in
                // its display orientation; a height of 0 keeps the aspect ratio.
                image.AutoOrient();
                var maxWidth = MaxWidthOf(imageType);
                if (image.Width > maxWidth)
                    image.Resize((uint)maxWidth, 0);
                image.Strip();
                image.Quality = 85;
                image.Format = MagickFormat.WebP;
                stored = image.ToByteArray();
                extension = ".webp";
            }
            // For Origin these are the decoded dimensions before any orientation fix.
            width = (int)image.Width;
            height = (int)image.Height;
        }
        catch (MagickException)
        {
            return new MediaProcessResult { Result = Result.Invalid, Message = "File không phải ảnh hợp lệ" };
        }

        // Every upload gets a new system path, so stored files are not overwritten by later
        // uploads.
        var systemPath = MediaStorage.NewSystemPath(MediaStorage.FolderOf(imageType), extension);
        await _storage.WriteAsync(systemPath, stored);

        // Cover images are what link previews show: their OG image is made at once.
        string? ogImageUrl = null;
        if (imageType is ImageType.PostThumb or ImageType.ProductThumb or ImageType.JobPostThumb)
        {
            var fullPath = await _storage.FullPathAsync(systemPath);
            // A failed preview gives an empty string, which is reported as no OgImageUrl; the
            // upload itself still succeeds.
            if (fullPath != null) ogImageUrl = await GenerateOgImageFromWebpAsync(fullPath);
        }

        return new MediaProcessResult
        {
            OgImageUrl = string.IsNullOrEmpty(ogImageUrl) ? null : ogImageUrl,
            Result = Result.Success,
            Message = "Upload thành công",
            SystemPath = systemPath,
            Url = await _storage.UrlAsync(systemPath),
            FileName = file.FileName,
            Width = width,
            Height = height,
            FileSize = stored.LongLength
        };
    }

    public async Task<MediaProcessResult> ProcessImageWithDatabaseAsync(IFormFile file, ImageSaveOptions options)
    {
        var result = await ProcessImageAsync(file, options.ImageType);
        // The row is written only after the file is stored; without a repository the file stays on
        // disk and the caller gets an error.
        if (result.Result != Result.Success || !options.SaveToDatabase) return result;
        if (_mediaRepository == null)
            return new MediaProcessResult { Result = Result.Error, Message = "Không lưu được thông tin media" };

        var now = DateTimeOffset.Now;
        var media = new Media
        {
            Id = Guid.NewGuid(),
            SystemPath = result.SystemPath,
            AltText = options.AltText,
            Caption = options.Caption,
            DisplayOrder = options.DisplayOrder,
            OrderId = options.OrderId ?? 0,
            OrderTrackId = options.OrderTrackId ?? Guid.Empty,
            CreatedTime = now,
            UpdatedTime = now,
            CreatedBy = options.CreatedBy,
            CreatedByUserName = options.CreatedByUserName,
            UpdatedBy = options.UpdatedBy,
            UpdatedByUserName = options.UpdatedByUserName
        };
        await _mediaRepository.InsertAsync(media);
        result.MediaId = media.Id;
        return result;
    }

    /// <summary>
    /// Scales the image to fill 1200×630, crops the centre, and flattens transparency onto white
    /// because JPEG has no alpha. The result is written beside the source as "&lt;name&gt;-og.jpg",
    /// replacing any earlier one. A missing source or a decode failure returns an empty string; a
    /// path outside storage is returned as the local file path rather than a URL.
    /// </summary>
    public async Task<string> GenerateOgImageFromWebpAsync(string webpFilePath)
    {
        if (string.IsNullOrEmpty(webpFilePath) || !File.Exists(webpFilePath)) return string.Empty;
        var ogPath = Path.Combine(Path.GetDirectoryName(webpFilePath) ?? string.Empty,
            Path.GetFileNameWithoutExtension(webpFilePath) + "-og.jpg");
        try
        {
            using var image = new MagickImage(webpFilePath);
            image.AutoOrient();
            image.Resize(new MagickGeometry(OgWidth, OgHeight) { FillArea = true });
            image.Crop(OgWidth, OgHeight, Gravity.Center);
            image.ResetPage();
            image.ColorAlpha(MagickColors.White);
            image.Strip();
            image.Quality = 85;
            image.Format = MagickFormat.Jpeg;
            await image.WriteAsync(ogPath);
        }
        catch (MagickException)
        {
            return string.Empty;
        }

        var systemPath = await _storage.SystemPathOfAsync(ogPath);
        return systemPath == null ? ogPath : await _storage.UrlAsync(systemPath);
    }

    public Task<string> GetUrlBySystemPathAsync(string systemPath) => _storage.UrlAsync(systemPath);

    /// <summary>
    /// A 3000-pixel-wide post thumbnail is stored 800 wide, an avatar 512, and other types 1920;
    /// narrower images are never enlarged.
    /// </summary>
    private static int MaxWidthOf(ImageType imageType) => imageType switch
    {
        ImageType.AvatarOrLogo => 512,
        ImageType.MediaThumbnail or ImageType.PostThumb or ImageType.ProductThumb or ImageType.JobPostThumb => 800,
        _ => 1920
    };

    /// <summary>
    /// The whole upload is read into memory.
    /// </summary>
    private static async Task<byte[]> ReadAsync(IFormFile file)
    {
        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        return memory.ToArray();
    }
}
