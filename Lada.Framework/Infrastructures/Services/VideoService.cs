/*
 * Accepts video uploads and stores them. Validation checks the size against the storage limit, the
 * extension against four accepted ones, and the first 12 bytes against known container signatures.
 * Processing repeats that validation, buffers the file, writes it under "video/" plus the
 * lowercased type name, and returns the path and URL.
 */
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures.AppSettings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Lada.Framework.Infrastructures.Services;

public class VideoService : IVideoService
{
    private static readonly string[] AcceptedExtensions = [".mp4", ".mov", ".avi", ".webm"];

    private readonly MediaStorage _storage;

    public VideoService(IOptions<MediaProcessingSettings> settings, IAppConfigService? appConfigService,
        IRepository<Media>? mediaRepository)
    {
        _storage = new MediaStorage(settings.Value, appConfigService);
    }

    public async Task<bool> ValidateVideoAsync(IFormFile file)
    {
        if (file == null || file.Length == 0 || file.Length > _storage.MaxFileSizeBytes) return false;
        // Extension and signature are checked separately, so the two need not match each other.
        if (!AcceptedExtensions.Contains(Path.GetExtension(file.FileName).ToLowerInvariant())) return false;

        var head = new byte[12];
        await using var stream = file.OpenReadStream();
        // A file shorter than 12 bytes returns fewer bytes instead of throwing, and is rejected.
        var read = await stream.ReadAtLeastAsync(head, head.Length, throwOnEndOfStream: false);
        return read == head.Length && IsVideoSignature(head);
    }

    public async Task<MediaProcessResult> ProcessVideoAsync(IFormFile file, VideoType videoType)
    {
        if (!await ValidateVideoAsync(file))
            return new MediaProcessResult { Result = Result.Invalid, Message = "File không phải video hợp lệ" };

        using var memory = new MemoryStream();
        await file.CopyToAsync(memory);
        var bytes = memory.ToArray();

        // For example, a type member named Product would store under "video/product".
        var systemPath = MediaStorage.NewSystemPath("video/" + videoType.ToString().ToLowerInvariant(), Path.GetExtension(file.FileName));
        await _storage.WriteAsync(systemPath, bytes);

        return new MediaProcessResult
        {
            Result = Result.Success,
            Message = "Upload video thành công",
            SystemPath = systemPath,
            Url = await _storage.UrlAsync(systemPath),
            FileName = file.FileName,
            FileSize = bytes.LongLength
        };
    }

    /// <summary>MP4/MOV ("ftyp" box), AVI (RIFF....AVI ) or WebM (EBML header).</summary>
    private static bool IsVideoSignature(byte[] head)
    {
        // True when the ASCII bytes of the text appear at the given offset.
        bool At(int offset, string ascii) =>
            ascii.Select((c, i) => head[offset + i] == (byte)c).All(x => x);
        // MP4 and MOV start with a 4-byte box size, which puts "ftyp" at offset 4.
        return At(4, "ftyp")
            || (At(0, "RIFF") && At(8, "AVI "))
            || (head[0] == 0x1A && head[1] == 0x45 && head[2] == 0xDF && head[3] == 0xA3);
    }
}
