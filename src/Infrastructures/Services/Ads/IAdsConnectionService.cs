using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;
using Soldevel.BackEnd.Infrastructures.Services.Ads.Adapters;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Quản trị kết nối quảng cáo theo từng kênh trên một nền hạ tầng chung. Trả thông tin ra ngoài sau khi che trường bí mật.
    /// </summary>
    public interface IAdsConnectionService
    {
        /// <summary>
        /// Phân trang, lọc và sắp xếp do máy chủ thực hiện theo SmartTable.
        /// </summary>
        Task<SmartTableResult<AdsConnectionItem>> SearchAsync(SmartTableParam param);

        /// <summary>
        /// Thông tin kết nối đã che trường bí mật, dùng cho biểu mẫu chỉnh sửa.
        /// </summary>
        Task<AdsConnectionItem?> GetByIdAsync(int id);

        /// <summary>
        /// Tạo mới khi không gửi mã, cập nhật khi có mã. Khi sửa, trường bí mật để trống thì giữ nguyên giá trị đã lưu.
        /// </summary>
        Task<BaseResultWithKey<int>> CreateOrUpdateAsync(AdsConnectionModel model, int userId, string userName);

        /// <summary>
        /// Deleting takes the acting user, the same as create and update.
        /// </summary>
        Task<BaseResult> DeleteAsync(int id, int userId, string userName);

        /// <summary>
        /// Khả năng theo nền tảng. Chưa tích hợp trả về chuỗi rỗng, giao diện phải xử lý thay vì suy diễn yêu cầu.
        /// </summary>
        AdsPlatformCapabilities GetCapabilities(AdsPlatform platform);

        /// <summary>
        /// Khả năng của mọi nền tảng, dùng một lần cho biểu mẫu thay vì gọi từng nền tảng.
        /// </summary>
        List<AdsPlatformCapabilities> GetAllCapabilities();

        /// <summary>
        /// Truyền trạng thái cho tiến trình chuyển hướng đến nền tảng.
        /// </summary>
        Task<AdsAuthUrlResult> GetAuthorizationUrlAsync(int connectionId);

        /// <summary>
        /// Nhận mã chuyển hướng và đổi thành mã truy cập. Không liên quan đến phiên giao diện nên có thể gọi sau khi quay về từ nền tảng.
        /// </summary>
        Task<BaseResult> HandleOAuthCallbackAsync(string? code, string? state, string? redirectUri = null);

        /// <summary>
        /// Đồng bộ tài khoản thử nghiệm, đọc chiến dịch trong khoảng 7 ngày rồi kiểm tra cách lưu nội dung.
        /// </summary>
        Task<AdsProbeResult> TestConnectionAsync(int connectionId, int userId, string userName);

        /// <summary>
        /// Thực thể cho tầng vận hành nội bộ (không trả cho giao diện).
        /// </summary>
        Task<AdsConnection?> GetEntityAsync(int connectionId);
    }

}
