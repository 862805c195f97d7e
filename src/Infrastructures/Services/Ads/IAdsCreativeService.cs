using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Kho nội dung dùng cho nhiều chiến dịch. Kiểm soát ngay trước khi lưu để nội dung sai kênh hoặc quá giới hạn không đi vào chiến dịch.
    /// </summary>
    public interface IAdsCreativeService
    {
        /// <summary>
        /// Phân trang, lọc và sắp xếp do máy chủ thực hiện. Đếm số liên kết theo chiến dịch chứ không liệt kê từng dòng liên kết.
        /// </summary>
        Task<SmartTableResult<AdsCreativeItem>> SearchAsync(SmartTableParam param);

        /// <summary>
        /// Chi tiết biểu mẫu chỉnh sửa kèm kết quả kiểm soát và danh sách liên kết.
        /// </summary>
        Task<AdsCreativeItem?> GetByIdAsync(Guid id);

        /// <summary>
        /// Kiểm tra trước khi lưu. Chỉ trả lỗi khi vượt giới hạn đăng tải, còn dự báo thiếu hiển thị là cảnh báo.
        /// </summary>
        Task<BaseResultWithKey<Guid>> CreateOrUpdateAsync(AdsCreativeModel model, int userId, string userName);

        /// <summary>
        /// Creatives are shared by many campaigns, so a delete reaches every campaign linked to
        /// this creative.
        /// </summary>
        Task<BaseResult> DeleteAsync(Guid id, int userId, string userName);

        /// <summary>
        /// Kiểm tra thử theo nền tảng của kênh mà không lưu, để giao diện báo lỗi trước khi gửi.
        /// </summary>
        AdsCreativeValidationItem Validate(AdsCreativeModel model, AdsPlatform platform);

        /// <summary>
        /// Giới hạn hiện hành của nền tảng, giao diện dùng để hiển thị gợi ý.
        /// </summary>
        AdsCreativeLimits GetLimits(AdsPlatform platform);

        /// <summary>
        /// Lấy nội dung tiêu đề, mô tả, ghi chú và URL hình ảnh từ nội dung tiếp thị đã duyệt.
        /// </summary>
        Task<AdsCreativeSuggestionResult> CreateFromMarketingContentAsync(Guid marketingContentId, AdsCreativeFromContentModel model, int userId, string userName);

        /// <summary>
        /// Lấy nội dung tương tự từ bài viết tiếp thị; giới hạn kênh quảng cáo được xác định từ đóng góp nền tảng của AI Agent.
        /// </summary>
        Task<AdsCreativeSuggestionResult> CreateFromPostAsync(int postId, AdsCreativeFromContentModel model, int userId, string userName);

        /// <summary>
        /// Cắt nội dung theo đúng giới hạn nền tảng nhưng vẫn giữ nguyên nội dung cũ để người dùng kiểm tra lại.
        /// </summary>
        AdsTextSuggestion SuggestText(string text, int maxLength);

        /// <summary>
        /// Thực thể nội dung kho, dùng cho tầng vận hành nội bộ (không trả cho giao diện).
        /// </summary>
        Task<AdsCreative?> GetEntityAsync(Guid id);
    }
}
