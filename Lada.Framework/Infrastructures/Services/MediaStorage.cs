using Lada.Framework.Infrastructures.AppSettings;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Where media lies on the local disk and the URL it is served at. AppConfig keys
/// "Media.RootPath" / "Media.Domain" win over the MediaProcessingSettings section when set.
/// A system path is the file's path below the root, with forward slashes.
/// </summary>
internal sealed class MediaStorage
{
    private readonly MediaProcessingSettings _settings;
    private readonly IAppConfigService? _appConfigService;

    public MediaStorage(MediaProcessingSettings settings, IAppConfigService? appConfigService)
    {
        _settings = settings;
        _appConfigService = appConfigService;
    }

    public long MaxFileSizeBytes => _settings.MaxFileSizeBytes > 0 ? _settings.MaxFileSizeBytes : 20 * 1024 * 1024;

    public async Task<string> RootPathAsync()
    {
        var root = _appConfigService == null ? null : await _appConfigService.GetConfigValueAsync("Media.RootPath");
        root = string.IsNullOrWhiteSpace(root) ? _settings.RootPath : root;
        return Path.GetFullPath(string.IsNullOrWhiteSpace(root) ? "wwwroot/media" : root);
    }

    public async Task<string> DomainAsync()
    {
        var domain = _appConfigService == null ? null : await _appConfigService.GetConfigValueAsync("Media.Domain");
        domain = string.IsNullOrWhiteSpace(domain) ? _settings.Domain : domain;
        return (domain ?? string.Empty).TrimEnd('/');
    }

    /// <summary>A new dated system path for a file: folder/yyyy/MM/dd/guid.ext.</summary>
    public static string NewSystemPath(string folder, string extension)
    {
        var now = DateTime.Now;
        return $"{folder}/{now:yyyy}/{now:MM}/{now:dd}/{Guid.NewGuid():N}{extension.ToLowerInvariant()}";
    }

    /// <summary>Full disk path of a system path; null when it would leave the root.</summary>
    public async Task<string?> FullPathAsync(string systemPath)
    {
        var root = await RootPathAsync();
        var full = Path.GetFullPath(Path.Combine(root, systemPath.Replace('\\', '/').TrimStart('/')));
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    /// <summary>The system path of a file under the root; null when it lies elsewhere.</summary>
    public async Task<string?> SystemPathOfAsync(string fullPath)
    {
        var root = await RootPathAsync();
        var full = Path.GetFullPath(fullPath);
        if (!full.StartsWith(root, StringComparison.Ordinal)) return null;
        return full.Substring(root.Length).Replace('\\', '/').TrimStart('/');
    }

    public async Task<string> UrlAsync(string? systemPath)
    {
        if (string.IsNullOrWhiteSpace(systemPath)) return string.Empty;
        // Already a URL (older rows kept the full address).
        if (systemPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || systemPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return systemPath;
        // Some callers pass the full disk path of a file they wrote below the root.
        if (Path.IsPathRooted(systemPath) && await SystemPathOfAsync(systemPath) is { } belowRoot)
            systemPath = belowRoot;
        var path = systemPath.Replace('\\', '/').TrimStart('/');
        var domain = await DomainAsync();
        return string.IsNullOrEmpty(domain) ? "/" + path : domain + "/" + path;
    }

    /// <summary>Writes the bytes at a system path, creating its folders.</summary>
    public async Task WriteAsync(string systemPath, byte[] content)
    {
        var full = await FullPathAsync(systemPath) ?? throw new InvalidOperationException("Đường dẫn lưu file không hợp lệ");
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllBytesAsync(full, content);
    }

    /// <summary>Folder name below the root for an image use.</summary>
    public static string FolderOf(Data.Enums.ImageType imageType) =>
        imageType.ToString().ToLowerInvariant();
}
