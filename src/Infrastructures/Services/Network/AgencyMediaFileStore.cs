/*
 * Keeps agency media files split between the media root, which holds approved files, and a
 * separate pending root, which holds files awaiting approval. It also issues signed, expiring
 * preview links. PathsAsync maps one stored path to both absolute locations, and the placing,
 * moving, deleting and lookup methods all work from that pair. MoveAsync moves a file across the
 * split, then either builds its -og.jpg companion on approval or deletes that companion on
 * unapproval. PreviewUrl signs the media id, agency id and expiry with HMAC-SHA256, and
 * ValidatePreviewToken recomputes that signature and compares the two.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.AppSettings;
using Lada.Framework.Infrastructures.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public class AgencyMediaFileStore : IAgencyMediaFileStore
{
    /// <summary>
    /// Without Network:PendingMediaRoot this suffix is appended to the media root, so /data/media
    /// gives the sibling folder /data/media-cho-duyet, which lies outside the media root.
    /// </summary>
    public const string PendingFolderSuffix = "-cho-duyet";
    /// <summary>
    /// ValidatePreviewToken rejects a token once the expiry embedded in it has passed.
    /// </summary>
    public static readonly TimeSpan PreviewLifetime = TimeSpan.FromHours(1);
    /// <summary>
    /// Used only when Network:MediaPreviewKey is blank. It is generated once per process, so tokens
    /// signed with it stop validating after a restart and are not accepted by another process.
    /// </summary>
    private static readonly byte[] ProcessKey = RandomNumberGenerator.GetBytes(32);
    private readonly IAppConfigService _appConfig;
    private readonly IImageService _imageService;
    private readonly IConfiguration _configuration;
    private readonly IHttpContextAccessor? _http;
    /// <summary>
    /// Lets tests control token expiry; the shorter constructor passes UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    private readonly byte[] _key;

    public AgencyMediaFileStore(IAppConfigService appConfig, IImageService imageService, IConfiguration configuration, IHttpContextAccessor? http = null)
        : this(appConfig, imageService, configuration, http, () => DateTimeOffset.UtcNow) { }

    public AgencyMediaFileStore(IAppConfigService appConfig, IImageService imageService, IConfiguration configuration, IHttpContextAccessor? http, Func<DateTimeOffset> clock)
    {
        _appConfig = appConfig;
        _imageService = imageService;
        _configuration = configuration;
        _http = http;
        _clock = clock;
        _key = string.IsNullOrWhiteSpace(configuration["Network:MediaPreviewKey"]) ? ProcessKey : Encoding.UTF8.GetBytes(configuration["Network:MediaPreviewKey"]!);
    }

    /// <summary>
    /// Returns null on success. It returns a message instead of throwing on I/O or permission
    /// errors and on InvalidOperationException, which includes PathsAsync rejecting nested or
    /// identical roots.
    /// </summary>
    public async Task<string?> PlaceNewAsync(string storedPath, bool approved)
    {
        try
        {
            if (approved) await GenerateOgAsync(storedPath); else await MoveAsync(storedPath, false);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return "Chưa lưu được ảnh chờ duyệt vào thư mục riêng — báo quản trị hệ thống kiểm quyền ghi và vị trí thư mục ảnh chờ duyệt (phải tách rời thư mục media — không nằm trong, không chứa nó).";
        }
    }

    public async Task MoveAsync(string storedPath, bool approved)
    {
        // forPlacing makes PathsAsync throw when the pending root and media root nest or coincide.
        var (activeFile, pendingFile) = await PathsAsync(storedPath, forPlacing: true);
        // Equal paths come from an absolute stored path outside the media root. Such a file has no
        // pending location, so it cannot be hidden.
        if (!approved && string.Equals(activeFile, pendingFile, StringComparison.OrdinalIgnoreCase) && File.Exists(activeFile))
            throw new InvalidOperationException("Không xác định được thư mục ảnh chờ duyệt cho file này.");
        var source = approved ? pendingFile : activeFile;
        var target = approved ? activeFile : pendingFile;
        // The move runs only when the source exists, so repeating the call is harmless. Overwrite
        // true replaces a stale copy at the target.
        if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase) && File.Exists(source))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Move(source, target, true);
        }
        // On unapproval the OG companion is deleted so no derived image of the file stays in the
        // media root.
        if (approved) await GenerateOgAsync(storedPath); else TryDelete(OgPath(activeFile));
    }

    public async Task DeleteAllAsync(string storedPath)
    {
        // Deletes the active, OG and pending copies. A path that escapes its root throws
        // InvalidOperationException, which is swallowed, making the call a no-op.
        try { var (activeFile, pendingFile) = await PathsAsync(storedPath, false); TryDelete(activeFile); TryDelete(OgPath(activeFile)); TryDelete(pendingFile); }
        catch (InvalidOperationException) { }
    }
    public async Task<string?> ResolveExistingAsync(string storedPath)
    {
        // Checks the pending copy first, so it wins over the active one when both exist.
        var (activeFile, pendingFile) = await PathsAsync(storedPath, false);
        if (File.Exists(pendingFile)) return pendingFile;
        return File.Exists(activeFile) ? activeFile : null;
    }

    public string PreviewUrl(AgencyMedia media)
    {
        // Unix seconds; at now = 1000 the expiry is 4600.
        var expires = _clock().Add(PreviewLifetime).ToUnixTimeSeconds();
        // The token is "expiry.signature"; it is escaped for use in the query string.
        var token = $"{expires}.{Sign(media, expires)}";
        var relative = $"/api/AgencyProfile/Media/Preview/{media.Id}?t={Uri.EscapeDataString(token)}";
        var request = _http?.HttpContext?.Request;
        // The URL is absolute only inside an HTTP request; otherwise it is the app-relative path.
        return request is null ? relative : $"{request.Scheme}://{request.Host}{request.PathBase}{relative}";
    }

    public bool ValidatePreviewToken(AgencyMedia media, string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return false;
        var split = token.IndexOf('.');
        // Rejects tokens with no dot, a leading dot, or a non-numeric prefix.
        if (split <= 0 || !long.TryParse(token[..split], out var expires)) return false;
        // The expiry second itself still passes, because only expires < now fails.
        if (expires < _clock().ToUnixTimeSeconds()) return false;
        // The signature is recomputed for this media's id and agency id, so a token minted for
        // other media fails. FixedTimeEquals also returns false when the lengths differ.
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Sign(media, expires)), Encoding.ASCII.GetBytes(token[(split + 1)..]));
    }

    /// <summary>
    /// A configured path wins and is made absolute. Trimming separators makes "/data/media/" give
    /// "/data/media-cho-duyet" rather than a folder inside the media root.
    /// </summary>
    public static string PendingRoot(string mediaRoot, string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        var active = Path.GetFullPath(mediaRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return active + PendingFolderSuffix;
    }

    /// <summary>
    /// For example, /m/a/photo.webp gives /m/a/photo-og.jpg.
    /// </summary>
    public static string OgPath(string webpPath)
        => Path.Combine(Path.GetDirectoryName(webpPath) ?? string.Empty, Path.GetFileNameWithoutExtension(webpPath) + "-og.jpg");

    private string Sign(AgencyMedia media, long expires)
    {
        var payload = Encoding.UTF8.GetBytes($"{media.Id}.{media.AgencyId}.{expires}");
        // Base64url output needs no padding or characters that are special in URLs.
        return WebEncoders.Base64UrlEncode(HMACSHA256.HashData(_key, payload));
    }

    private async Task GenerateOgAsync(string storedPath)
    {
        var (activeFile, _) = await PathsAsync(storedPath);
        // An OG image is built only for an existing .webp file in the active root.
        if (File.Exists(activeFile) && activeFile.EndsWith(".webp", StringComparison.OrdinalIgnoreCase))
            await _imageService.GenerateOgImageFromWebpAsync(activeFile);
    }

    /// <summary>
    /// Both sides of the storage split. The pending root is given by configuration and can be
    /// on a completely different volume, so it is matched on its own root rather than by being
    /// assumed to be a subpath of the active one.
    /// </summary>
    private async Task<(string ActiveFile, string PendingFile)> PathsAsync(string storedPath, bool forPlacing = false)
    {
        // The AppConfig value takes precedence over configuration.
        var mediaRoot = await _appConfig.GetConfigValueAsync("Media.RootPath");
        // Without the AppConfig key, the root the framework's media storage writes to.
        if (string.IsNullOrWhiteSpace(mediaRoot)) mediaRoot = Path.GetFullPath((_configuration.GetSection("MediaProcessingSettings").Get<MediaProcessingSettings>() ?? new MediaProcessingSettings()).RootPath);
        var pendingRoot = PendingRoot(mediaRoot, _configuration["Network:PendingMediaRoot"]);
        // This check runs only for placement and moves, so reads and deletes still work while the
        // roots overlap. The equality clause catches identical roots, which IsUnder does not treat
        // as nested.
        if (forPlacing && (IsUnder(pendingRoot, mediaRoot) || IsUnder(mediaRoot, pendingRoot)
                || string.Equals(Path.GetFullPath(pendingRoot).TrimEnd('\\', '/'), Path.GetFullPath(mediaRoot).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Network:PendingMediaRoot không được nằm trong / chứa thư mục Media.RootPath.");
        // An absolute stored path under the media root is made relative to it; one outside it is used as is.
        if (Path.IsPathRooted(storedPath))
        {
            var full = Path.GetFullPath(storedPath);
            var prefix = Path.GetFullPath(mediaRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Returning the same path twice marks the file as having no pending counterpart.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return (full, full);
            storedPath = Path.GetRelativePath(prefix, full);
        }
        // GetFullPath resolves ".." segments, so a stored path like "../x.webp" lands outside the
        // root and the next check throws.
        var active = Path.GetFullPath(Path.Combine(mediaRoot, storedPath));
        var pending = Path.GetFullPath(Path.Combine(pendingRoot, storedPath));
        if (!IsUnder(active, mediaRoot) || !IsUnder(pending, pendingRoot)) throw new InvalidOperationException("Đường dẫn ảnh nằm ngoài thư mục media.");
        return (active, pending);
    }

    /// <summary>
    /// The appended separator keeps /data/media2 from counting as under /data/media. A root is not
    /// under itself.
    /// </summary>
    private static bool IsUnder(string path, string root)
        => Path.GetFullPath(path).StartsWith(Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Missing files, I/O errors and permission errors are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
