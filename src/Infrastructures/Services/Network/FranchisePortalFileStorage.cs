using Lada.Framework.Infrastructures.Services;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Disk store of the portal's private files. The root is the config value
/// <see cref="RootConfigKey"/>, else App_Data/franchise-portal beside the program; stored paths are
/// relative ("2026/12/…"), so a root move needs no row change.
/// </summary>
public class FranchisePortalFileStorage(IAppConfigService appConfigService) : IFranchisePortalFileStorage
{
    public const string RootConfigKey = "FranchisePortal.FileRoot";

    private async Task<string> RootAsync()
    {
        var root = await appConfigService.GetConfigValueAsync(RootConfigKey);
        return Path.GetFullPath(string.IsNullOrWhiteSpace(root)
            ? Path.Combine(AppContext.BaseDirectory, "App_Data", "franchise-portal")
            : root.Trim());
    }

    /// <summary>Full path of a stored path; one that leaves the root is refused.</summary>
    private static string Resolve(string root, string storagePath)
    {
        var full = Path.GetFullPath(Path.Combine(root, storagePath.Replace('\\', '/').TrimStart('/')));
        if (!full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new FranchisePortalStorageException("Đường dẫn tệp không hợp lệ.");
        return full;
    }

    public async Task<string> SaveAsync(Stream content, string extension, CancellationToken cancellationToken = default)
    {
        var ext = new string((extension ?? string.Empty).TrimStart('.').Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        var now = DateTimeOffset.Now;
        var storagePath = $"{now:yyyy}/{now:MM}/{Guid.NewGuid():N}" + (ext.Length > 0 ? "." + ext : string.Empty);
        var root = await RootAsync();
        var full = Resolve(root, storagePath);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new FranchisePortalStorageException("Máy chủ không ghi được thư mục tệp của cổng — báo quản trị kiểm tra cấu hình lưu trữ.", ex);
        }

        try
        {
            await using var file = new FileStream(full, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
            await content.CopyToAsync(file, cancellationToken);
        }
        catch (Exception ex)
        {
            // A half-written file is removed before the error goes on.
            if (File.Exists(full)) File.Delete(full);
            if (ex is IOException or UnauthorizedAccessException)
                throw new FranchisePortalStorageException("Không lưu được tệp — thử lại sau.", ex);
            throw;
        }
        return storagePath;
    }

    public async Task<bool> DeleteAsync(string storagePath)
    {
        var full = Resolve(await RootAsync(), storagePath);
        if (!File.Exists(full)) return false;
        File.Delete(full);
        return true;
    }
}
