using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Đọc và đồng bộ nhóm quảng cáo theo phân trang của lưới. Nhóm sinh ra khi đồng bộ, không sửa hay xóa như thực thể nghiệp vụ.
    /// </summary>
    public interface IAdsGroupService
    {
        /// <summary>
        /// The cancellation token goes through to the query, so a grid reload can drop an earlier
        /// request.
        /// </summary>
        Task<SmartTableResult<AdsGroupItem>> SearchAsync(SmartTableParam param, CancellationToken cancellationToken = default);

        /// <summary>
        /// Chi tiết một nhóm kèm số đếm quảng cáo, từ khóa và số liệu cộng dồn; giao diện không phải gọi ba nơi.
        /// </summary>
        Task<AdsGroupDetailItem> GetDetailAsync(Guid id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Quảng cáo thuộc nhóm, kèm số đăng ký dạng hội thoại và cuộc gọi chỉ riêng Meta Lead Ads.
        /// </summary>
        Task<List<AdsAdItem>> GetAdsAsync(Guid groupId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Số liệu cộng dồn của nhóm; để ngày rỗng thì lấy toàn bộ kỳ đã đồng bộ, có ngày thì cắt chính xác theo khoảng.
        /// </summary>
        Task<AdsMetricSummaryItem> GetSummaryAsync(Guid groupId, DateOnly? fromDate = null, DateOnly? toDate = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Điền số quảng cáo và số từ khóa của nhóm vào từng hàng theo danh sách; một truy vấn và một truy vấn thay vì mỗi nhóm một cặp,
        /// không phí đếm và không di chuyển ranh giới trang dữ liệu.
        /// </summary>
        Task FillChildCountsAsync(List<AdsGroupItem> items, CancellationToken cancellationToken = default);
    }
}
