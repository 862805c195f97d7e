using Lada.Framework.Infrastructures.AppSettings;
using Microsoft.Extensions.Options;

namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    /// <summary>
    /// ذخیره و حذف فایل‌های خبر داخلی زیر ریشهٔ استوریج رسانه.
    /// </summary>
    public class InternalNewsFileStorage : IInternalNewsFileStorage
    {
        private readonly Lada.Framework.Infrastructures.Services.IAppConfigService _appConfigService;
        private readonly MediaProcessingSettings _mediaSettings;

        public InternalNewsFileStorage(
            Lada.Framework.Infrastructures.Services.IAppConfigService appConfigService,
            IOptions<MediaProcessingSettings> mediaSettings)
        {
            _appConfigService = appConfigService;
            _mediaSettings = mediaSettings.Value;
        }

        /// <summary>ریشهٔ استوریج: تنظیم پایگاه یا در نبودش مقدار سیستم.</summary>
        private async Task<string> MediaRootAsync()
        {
            // A null database value falls back to the configured RootPath, made absolute as the
            // framework's media storage does; an empty string is returned as is.
            var root = await _appConfigService.GetConfigValueAsync("Media.RootPath");
            return root ?? Path.GetFullPath(_mediaSettings.RootPath);
        }

        /// <summary>دامنهٔ سراسری آدرس رسانه: تنظیم پایگاه یا مقدار سیستم.</summary>
        private async Task<string> MediaDomainAsync()
        {
            // Like the root, only a null database value falls back to the configured Domain.
            var domain = await _appConfigService.GetConfigValueAsync("Media.Domain");
            return domain ?? _mediaSettings.Domain;
        }

        public async Task<(string StoragePath, string Url)> SaveAsync(
            Stream content, string extension, CancellationToken cancellationToken = default)
        {
            // The path comes from the current local time and the extension. The relative path is
            // what gets returned and stored, and the full path is rebuilt from the current root on
            // each call.
            var storagePath = InternalNewsStoragePaths.NewStoragePath(DateTimeOffset.Now, extension);
            var full = InternalNewsStoragePaths.Resolve(await MediaRootAsync(), storagePath);

            // Creates any missing dated folders; it does nothing if they already exist.
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            try
            {
                // CreateNew throws if the file already exists, so an existing file is never
                // overwritten.
                await using var file = new FileStream(full, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 81920, FileOptions.Asynchronous);
                await content.CopyToAsync(file, cancellationToken);
            }
            catch
            {
                // Removes a partly written or cancelled file, then rethrows the original error.
                if (File.Exists(full)) File.Delete(full);
                throw;
            }

            // The domain is read after the write, so the URL is built only for a file that was
            // fully saved.
            return (storagePath, InternalNewsStoragePaths.ToUrl(await MediaDomainAsync(), storagePath));
        }

        public async Task<bool> DeleteAsync(string storagePath)
        {
            // Resolves against the current root, so a root change after saving points somewhere
            // else.
            var full = InternalNewsStoragePaths.Resolve(await MediaRootAsync(), storagePath);
            if (!File.Exists(full)) return false;

            File.Delete(full);
            return true;
        }
    }
}
