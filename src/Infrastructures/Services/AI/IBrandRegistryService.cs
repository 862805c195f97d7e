using Lada.Framework.Data.Domains.AI;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service quản lý thông tin thương hiệu và tài nguyên hình ảnh
    /// </summary>
    public interface IBrandRegistryService
    {
        /// <summary>
        /// Lấy thông tin registry thương hiệu (tạo mới nếu chưa tồn tại)
        /// </summary>
        Task<BrandRegistry> GetRegistryAsync();

        /// <summary>
        /// Cập nhật chỉ dẫn từ Lập trình viên (Developer Instructions)
        /// </summary>
        Task<BrandRegistry> UpdateDeveloperInstructionsAsync(string instructions);

        /// <summary>
        /// Upload file tài nguyên hình ảnh lên S3 và đăng ký trong registry
        /// </summary>
        /// <param name="fileStream">Luồng dữ liệu file</param>
        /// <param name="fileName">Tên file gốc</param>
        /// <param name="assetKey">Khóa định danh (Vd: logo_primary)</param>
        /// <param name="displayName">Tên hiển thị</param>
        /// <param name="assetType">Loại tài nguyên (logo, banner, screenshot, favicon)</param>
        /// <param name="description">Mô tả nội dung/bối cảnh sử dụng placeholder</param>
        Task<BrandAsset> UploadAssetAsync(System.IO.Stream fileStream, string fileName, string assetKey, string displayName, string assetType, string? description = null);

        /// <summary>
        /// Xóa tài nguyên
        /// </summary>
        Task<bool> DeleteAssetAsync(int assetId);

        /// <summary>
        /// Lấy danh sách tài nguyên đang hoạt động
        /// </summary>
        Task<List<BrandAsset>> GetActiveAssetsAsync();

        /// <summary>
        /// Lấy danh sách tài nguyên hình ảnh (Logo, Banner, Favicon...)
        /// </summary>
        Task<List<BrandAsset>> GetImageAssetsAsync();

        /// <summary>
        /// Đồng bộ tài nguyên nội bộ lên OpenAI Vector Store đã cấu hình trong AI Settings.
        /// </summary>
        Task<BrandRegistry> SyncVectorStoreAsync();

        /// <summary>
        /// Xây dựng ngữ cảnh thương hiệu để tối ưu Prompt cho Image Generation
        /// </summary>
        Task<BrandContextForImageGen> GetBrandContextForImageGenAsync();

        /// <summary>
        /// Đăng ký tài nguyên hình ảnh từ OpenAI Files API (đã upload thẳng trước đó).
        /// Bỏ qua bước upload S3 - chỉ tạo bản ghi BrandAsset với FilePath dạng "openai:fileId".
        /// </summary>
        Task<BrandAsset> RegisterAssetFromOpenAiAsync(
            string openAiFileId,
            string assetKey,
            string displayName,
            string assetType,
            string? description = null);

        /// <summary>
        /// Lưu Vector Store ID/Name đã chọn từ OpenAI vào BrandRegistry.
        /// Vector Store IDs column đã có kiểu nvarchar → ghi đè bằng 1 ID.
        /// </summary>
        Task<BrandRegistry> LinkVectorStoreAsync(string vectorStoreId, string vectorStoreName);
    }
}
