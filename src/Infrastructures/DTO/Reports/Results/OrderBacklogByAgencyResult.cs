using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Nhóm đơn theo đại lý
    /// </summary>
    public class OrderBacklogAgencyGroup
    {
        public int AgencyId { get; set; }
        public string AgencyName { get; set; } = string.Empty;
        public List<OrderBacklogItem> Items { get; set; } = new();
        /// <summary>
        /// Set by whoever fills the group; nothing here derives it from Items.
        /// </summary>
        public int GrandTotal { get; set; }
        /// <summary>
        /// Not recomputed from Items; the caller must keep it consistent.
        /// </summary>
        public OrderBacklogItem TotalItem { get; set; } = new OrderBacklogItem();
    }

    /// <summary>
    /// Kết quả Báo cáo tồn đơn chậm quá hạn theo đại lý (Tab 1)
    /// </summary>
    public class OrderBacklogByAgencyResult : BaseResult
    {
        /// <summary>
        /// Tells the consumer whether the Fee columns are meant to be shown; the item data is the
        /// same either way.
        /// </summary>
        public bool ShowFee { get; set; }
        public List<OrderBacklogAgencyGroup> Agencies { get; set; } = new();
        /// <summary>
        /// Like the per-group totals, this is assigned by the caller and not computed here.
        /// </summary>
        public OrderBacklogItem GrandTotalItem { get; set; } = new OrderBacklogItem();
        public List<OrderBacklogItem> GrandTotalItems { get; set; } = new();
    }
}
