/*
 * One row of a backlog report for an agency and status group, holding order counts and fee sums
 * split into age buckets D0 to D7 plus D7Plus, with their totals.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders
{
    /// <summary>
    /// Item báo cáo Order Backlog theo bucket độ trễ (D0-D7+)
    /// </summary>
    public class OrderBacklogItem
    {
        public int AgencyId { get; set; }
        public string AgencyName { get; set; } = string.Empty;
        public int StatusOrder { get; set; }
        public string StatusGroup { get; set; } = string.Empty;
        public int D0 { get; set; }
        public int D1 { get; set; }
        public int D2 { get; set; }
        public int D3 { get; set; }
        public int D4 { get; set; }
        public int D5 { get; set; }
        public int D6 { get; set; }
        public int D7 { get; set; }
        /// <summary>
        /// D7Plus is a bucket of its own, separate from D7.
        /// </summary>
        public int D7Plus { get; set; }
        /// <summary>
        /// Total and FeeTotal are stored as set; nothing here checks that they match the bucket
        /// sums.
        /// </summary>
        public int Total { get; set; }
        public decimal FeeD0 { get; set; }
        public decimal FeeD1 { get; set; }
        public decimal FeeD2 { get; set; }
        public decimal FeeD3 { get; set; }
        public decimal FeeD4 { get; set; }
        public decimal FeeD5 { get; set; }
        public decimal FeeD6 { get; set; }
        public decimal FeeD7 { get; set; }
        public decimal FeeD7Plus { get; set; }
        public decimal FeeTotal { get; set; }
    }
}
