using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả Báo cáo chi tiết đơn hàng (Tab 2)
    /// </summary>
    public class OrderBacklogDetailResult : BaseResult
    {
        /// <summary>
        /// Holds only the rows that were returned.
        /// </summary>
        public List<OrderBacklogDetailItem> Items { get; set; } = new();
        /// <summary>
        /// Set separately, so it may count more rows than Items holds.
        /// </summary>
        public int TotalRecord { get; set; }
    }
}
