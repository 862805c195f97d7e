using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Lada.Framework.Data.Domains.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Quản trị tài khoản quảng cáo thuộc từng kết nối. Tài khoản sinh ra khi đồng bộ, không do người dùng tạo tay.
    /// </summary>
    public interface IAdsAccountService
    {
        /// <summary>
        /// Accounts come only from sync, so this lists synced rows. There is no create path.
        /// </summary>
        Task<SmartTableResult<AdsAccountItem>> SearchAsync(SmartTableParam param);

        Task<AdsAccountItem?> GetByIdAsync(int id);

        /// <summary>
        /// Tài khoản của một kết nối, dùng khi giao diện cần danh sách nhanh theo ngữ cảnh đã chọn.
        /// </summary>
        Task<List<AdsAccountItem>> GetByConnectionAsync(int connectionId);

        /// <summary>
        /// Đồng bộ tài khoản từ nền tảng. Tạo mới và cập nhật theo mã tài khoản trên nền tảng, không tự xóa khi thiếu trong kết quả kéo về.
        /// </summary>
        Task<AdsAccountSyncResult> SyncFromPlatformAsync(int connectionId, int userId, string userName);

        /// <summary>
        /// The user id and name are passed on every write, so each toggle carries who made it.
        /// </summary>
        Task<BaseResult> ToggleActiveAsync(int id, int userId, string userName);

        /// <summary>
        /// Nội bộ tầng nghiệp vụ quảng cáo (chiến dịch, kiểm tra liên kết).
        /// </summary>
        Task<AdsAccount?> GetEntityAsync(int id);

    }
}
