using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Results
{
    /// <summary>
    /// Kết quả Báo cáo đơn hàng theo tuyến
    /// </summary>
    public class OrderReportByRouteResult : BaseResult
    {
        /// <summary>
        /// There is no total row here, unlike the backlog and production results.
        /// </summary>
        public List<OrderReportByRouteItem> Items { get; set; } = new();
        /// <summary>
        /// Assigned by the caller and not checked against Items.Count.
        /// </summary>
        public int TotalRecord { get; set; }
    }
}
