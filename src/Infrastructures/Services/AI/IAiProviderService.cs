using Lada.Framework.Data.Domains.AI;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service quản lý AI Provider
    /// </summary>
    public interface IAiProviderService
    {
        /// <summary>
        /// Tìm kiếm có phân trang cho SmartTable
        /// </summary>
        Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.AiProviderItem>> SearchAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param);

        /// <summary>
        /// Lấy Provider theo ID
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.AiProviderItem> GetByIdAsync(int id);

        /// <summary>
        /// Tạo mới hoặc cập nhật Provider
        /// </summary>
        Task<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.AiProviderItem> CreateOrUpdateAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.AI.AiProviderModel model);

        /// <summary>
        /// Xóa Provider
        /// </summary>
        Task<bool> DeleteAsync(int id);

        /// <summary>
        /// Bật/tắt trạng thái Provider
        /// </summary>
        Task<bool> ToggleActiveAsync(int id);

        /// <summary>
        /// Đặt Provider làm mặc định
        /// </summary>
        Task<bool> SetDefaultAsync(int id);

        /// <summary>
        /// Đồng bộ danh sách Models từ Provider
        /// </summary>
        Task<SyncModelsResult> SyncModelsAsync(int id);

        /// <summary>
        /// Lấy danh sách Models của Provider
        /// </summary>
        Task<List<AiModelInfo>> GetModelsAsync(int providerId);

        /// <summary>
        /// Lấy tất cả Models từ tất cả Providers đang active
        /// </summary>
        Task<List<AiModelInfo>> GetAllActiveModelsAsync();

        /// <summary>
        /// Lấy Provider mặc định
        /// </summary>
        Task<AiProvider> GetDefaultProviderAsync();

        /// <summary>
        /// Lấy Provider Entity theo ID
        /// </summary>
        Task<AiProvider> GetProviderEntityByIdAsync(int id);

        /// <summary>
        /// Giải mã API Key của Provider (dùng cho service nội bộ)
        /// </summary>
        string RevealApiKey(AiProvider provider);

        /// <summary>
        /// Tạo ảnh bằng AI (DALL-E 3) và upload lên S3 với brand context bổ sung.
        /// </summary>
        Task<AiImageResult> GenerateImageAsync(
            string prompt,
            string modelName = "gpt-4.1-mini",
            string size = "1536x1024",
            BrandContextForImageGen? brandContext = null,
            bool enhancePrompt = true);
    }
}
