using Lada.Framework.Data.Domains.AI;

namespace Soldevel.BackEnd.Infrastructures.Services.AI
{
    /// <summary>
    /// Service AI Agent phục vụ tạo nội dung tiếp thị (Marketing AI Agent).
    /// Bổ trợ khi khởi tạo bài viết blog, nội dung mạng xã hội.
    /// </summary>
    public interface IMarketingAgentService
    {
        /// <summary>
        /// Tạo mới bài viết Blog/Website bằng AI.
        /// </summary>
        /// <param name="brief">Thông tin ngữ cảnh (Brief) về bài viết: Chủ đề, Upload thumb, Từ khóa, Tone của bài viết...</param>
        /// <param name="tone">Giọng điệu (chỉ nhận đúng 1 tone): professional | trendy | empathetic | exciting | friendly | luxury</param>
        /// <param name="modelName">Mô hình ngôn ngữ OpenAI muốn sử dụng, nếu null sẽ sử dụng mặc định.</param>
        /// <returns>Nội dung ở dạng nháp, đợi người dùng Phê duyệt/Từ chối.</returns>
        Task<MarketingContent> GenerateBlogPostAsync(string brief, string? tone = null, string? modelName = null);

        /// <summary>
        /// Tạo mới nội dung cho Social Media (Facebook, Instagram, LinkedIn...)
        /// </summary>
        /// <param name="brief">Mô tả nội dung (Brief) về bài đăng mạng xã hội</param>
        /// <param name="platform">Nền tảng (facebook, twitter, instagram, linkedin)</param>
        /// <param name="modelName">Mã OpenAI Model, nếu null sẽ sử dụng mặc định.</param>
        Task<MarketingContent> GenerateSocialPostAsync(string brief, string platform, string? modelName = null);

        /// <summary>
        /// Phê duyệt nội dung AI draft
        /// </summary>
        Task<MarketingContent> ApproveContentAsync(Guid contentId, int reviewerId, string? note = null);

        /// <summary>
        /// Từ chối nội dung AI draft
        /// </summary>
        Task<MarketingContent> RejectContentAsync(Guid contentId, int reviewerId, string note);

        /// <summary>
        /// Tìm kiếm và lọc MarketingContent có phân trang cho giao diện SmartTable.
        /// </summary>
        Task<Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.AI.MarketingContentItem>> SearchAsync(Lada.Framework.DTO.SmartTable.SmartTableParam param);

        /// <summary>
        /// Lấy tất cả nội dung đang chờ phê duyệt (Pending Review)
        /// </summary>
        Task<List<MarketingContent>> GetPendingReviewAsync();

        /// <summary>
        /// Lấy nội dung theo ID
        /// </summary>
        Task<MarketingContent?> GetByIdAsync(Guid id);

        /// <summary>
        /// Lấy danh sách tên các sub-model dành riêng cho AI Agent (theo tiền tố soldevel-marketing-).
        /// </summary>
        List<string> GetAvailableModels();
    }
}
