/*
 * One row of a route report: order count and revenue statistics for a route and order status, with
 * the covered date range.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders
{
    /// <summary>
    /// Item báo cáo chi tiết theo tuyến đường
    /// </summary>
    public class OrderReportByRouteItem
    {
        public int StatusOrder { get; set; }
        public string RouteName { get; set; } = string.Empty;
        public string SourceCityName { get; set; } = string.Empty;
        public string DestCityName { get; set; } = string.Empty;
        public int OrderCount { get; set; }
        public decimal TotalRevenue { get; set; }
        /// <summary>
        /// Average, minimum and maximum are stored values; this class does not derive them from
        /// TotalRevenue or OrderCount.
        /// </summary>
        public decimal AvgRevenue { get; set; }
        public decimal MinRevenue { get; set; }
        public decimal MaxRevenue { get; set; }
        public string OrderStatusName { get; set; } = string.Empty;
        public DateTimeOffset FromDate { get; set; }
        public DateTimeOffset ToDate { get; set; }
    }
}
