using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>
    /// Danh sách chiến dịch gồm số liệu theo chiến dịch được trải theo đúng phân trang lưới, sắp xếp đồng bộ với SmartTable và lọc theo kênh.
    /// </summary>
    public interface IAdsCampaignService
    {
        /// <summary>
        /// Metrics are paged with the grid, so sorting by a metric must follow the same order as
        /// the page boundaries.
        /// </summary>
        Task<SmartTableResult<AdsCampaignItem>> SearchAsync(SmartTableParam param);

        /// <summary>
        /// Thông tin chung, số liệu và theo dõi 30 ngày của chiến dịch. Khoảng ngày mặc định 30 ngày gần nhất.
        /// </summary>
        Task<AdsCampaignDetailItem> GetDetailAsync(Guid id, DateOnly? fromDate = null, DateOnly? toDate = null);

        /// <summary>
        /// Nội bộ tầng nghiệp vụ quảng cáo (hiệu lực liên kết khi ghi số liệu).
        /// </summary>
        Task<AdsCampaign?> GetEntityAsync(Guid id);

        /// <summary>
        /// Giao diện chỉ được sửa thông tin trong bản ghi; mã chiến dịch do nền tảng cấp nên không cho đổi tùy ý.
        /// </summary>
        Task<BaseResultWithKey<Guid>> CreateOrUpdateAsync(AdsCampaignModel model, int userId, string userName);

        /// <summary>
        /// The user id and name go with every write.
        /// </summary>
        Task<BaseResult> DeleteAsync(Guid id, int userId, string userName);
    }

    /// <summary>
    /// Chỉ tiêu cho phép sắp xếp trên lưới quảng cáo. Chi phí là giá trị mặc định của danh sách chiến dịch.
    /// </summary>
    public enum AdsCampaignMetricSortField
    {
        /// <summary>
        /// Cost is 0, so an unset sort field falls back to the default sort by cost.
        /// </summary>
        Cost = 0,
        Impressions = 1,
        Clicks = 2,
        Ctr = 3,
        Cpc = 4,
        Conversions = 5
    }

    /// <summary>
    /// Cách gom số liệu quảng cáo theo thời gian.
    /// </summary>
    public enum AdsMetricGroupBy
    {
        /// <summary>
        /// Values start at 1, so 0 marks an unset grouping.
        /// </summary>
        Day = 1,
        Week = 2,
        Month = 3
    }
}
