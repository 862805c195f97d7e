using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Loại thao tác trên từ khóa khi ghi lên nền tảng.
    /// </summary>
    public enum AdsKeywordOperationKind
    {
        /// <summary>
        /// These numbers match AdsScheduleOperationKind but belong to a separate type, so don't
        /// cast between them.
        /// </summary>
        Create = 1,
        Update = 2,
        Remove = 3
    }

    /// <summary>
    /// Đọc và đồng bộ từ khóa theo phân trang, lọc và sắp xếp đồng bộ với lưới. Từ khóa sinh ra khi đồng bộ, không do người dùng tạo tay.
    /// </summary>
    public interface IAdsKeywordService
    {
        /// <summary>
        /// Keywords come from sync, so this reads synced rows. User edits go through
        /// CreateOrUpdateAsync and CreateBulkAsync.
        /// </summary>
        Task<SmartTableResult<AdsKeywordItem>> SearchAsync(SmartTableParam param, CancellationToken cancellationToken = default);

        /// <summary>
        /// Ngữ cảnh của bảng từ khóa theo chiến dịch, thu hẹp theo nhóm khi có truyền nhóm.
        /// </summary>
        Task<AdsKeywordContextResult> GetContextAsync(Guid campaignId, Guid? groupId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Đồng bộ từ khóa từ nền tảng cho một chiến dịch và cập nhật số lượng trên bản ghi chiến dịch.
        /// </summary>
        Task<AdsKeywordSyncResult> SyncFromPlatformAsync(Guid campaignId, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Bảng làm việc của một chiến dịch, độ lệch tính trên cả chiến dịch.
        /// </summary>
        Task<AdsKeywordViewResult> GetByCampaignAsync(Guid campaignId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Bảng làm việc của một nhóm, suy chiến dịch để xếp lồng và đối chiếu độ lệch ở cùng tầng.
        /// </summary>
        Task<AdsKeywordViewResult> GetByGroupAsync(Guid groupId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Thêm hoặc cập nhật một dòng. Có mã từ nền tảng trong cùng chiến dịch thì cập nhật, ngược lại tạo mới.
        /// </summary>
        Task<BaseResult> CreateOrUpdateAsync(AdsKeywordModel model, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Thêm nhiều từ khóa vào một nhóm. Từ khóa đã tồn tại theo ghép trùng thì bỏ qua và sang nền tảng chỉ gửi các từ khóa được tạo mới.
        /// </summary>
        Task<BaseResult> CreateBulkAsync(AdsKeywordBulkModel model, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Xóa phải thực hiện trên nền tảng trước khi xóa bản ghi; nền tảng lỗi thì không xóa để còn đồng bộ lại sau này.
        /// </summary>
        Task<BaseResult> DeleteAsync(Guid id, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Xem trước lệnh đồng bộ gồm thêm, sửa, xóa mà chưa ghi lên nền tảng, một lần mở dịch vụ nội bộ cho cả danh sách để giao diện biết trước phạm vi.
        /// </summary>
        Task<AdsKeywordApplyResult> PreviewApplyAsync(Guid campaignId, Guid? groupId, int userId, string userName, CancellationToken cancellationToken = default);

        /// <summary>
        /// Ghi lên nền tảng rồi mới đồng bộ lại số lượng vào bảng, một dòng lỗi không chặn dòng khác.
        /// </summary>
        Task<AdsKeywordApplyResult> ApplyToPlatformAsync(Guid campaignId, Guid? groupId, int userId, string userName, CancellationToken cancellationToken = default);
    }
}
