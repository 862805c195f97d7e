namespace Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders
{
    /// <summary>
    /// Item chi tiết đơn hàng thuộc bucket backlog cụ thể
    /// </summary>
    public class OrderBacklogDetailItem
    {
        /// <summary>
        /// One order inside a chosen backlog bucket.
        /// </summary>
        public int OrderId { get; set; }
        public string OrderCode { get; set; } = string.Empty;
        public int Status { get; set; }
        public int PhysicalStatus { get; set; }
        public string? StatusContent { get; set; }
        public DateTimeOffset UpdatedTime { get; set; }
        public int DaysAgo { get; set; }
        /// <summary>
        /// TotalRecord is repeated on each row to carry the overall count for paging.
        /// </summary>
        public int TotalRecord { get; set; }
    }
}
