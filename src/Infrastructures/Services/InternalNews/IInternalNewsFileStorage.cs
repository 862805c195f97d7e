namespace Soldevel.BackEnd.Infrastructures.Services.InternalNews
{
    public interface IInternalNewsFileStorage
    {
        /// <summary>
        /// ذخیرهٔ فایل در استوریج این ماژول؛ مسیر نسبی پایدار و آدرس سراسری برمی‌گرداند.
        /// در خطا فایل ناتمام را پاک می‌کند.
        /// </summary>
        Task<(string StoragePath, string Url)> SaveAsync(
            Stream content, string extension, CancellationToken cancellationToken = default);

        /// <summary>پاک‌سازی فایل بر اساس مسیر نسبی پایدار؛ false = فایل وجود نداشت.</summary>
        Task<bool> DeleteAsync(string storagePath);
    }
}
