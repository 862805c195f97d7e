namespace Soldevel.BackEnd.Infrastructures.DTO.StoredProcedureResults
{
    /// <summary>
    /// Kết quả trả về từ stored procedure GetDriverProductivityReportByDate
    /// </summary>
    public class DriverProductivityReportByDateResult
    {
        /// <summary>
        /// Driver ID
        /// </summary>
        public int DriverId { get; set; }
        
        /// <summary>
        /// Driver username
        /// </summary>
        public string DriverUserName { get; set; } = string.Empty;
        
        /// <summary>
        /// Driver full name
        /// </summary>
        public string DriverFullName { get; set; } = string.Empty;
        
        /// <summary>
        /// Activity date (date only, no time)
        /// </summary>
        public DateTime ActivityDate { get; set; }
        
        /// <summary>
        /// Day of week (Vietnamese: Thứ Hai, Thứ Ba, etc.)
        /// </summary>
        public string DayOfWeek { get; set; } = string.Empty;
        
        /// <summary>
        /// Số lượng lấy kiện (Pickup count)
        /// </summary>
        public int PickupCount { get; set; }
        
        /// <summary>
        /// Số lượng giao kiện (Delivery count)
        /// </summary>
        public int DeliveryCount { get; set; }
        
        /// <summary>
        /// Tổng số (Total count)
        /// </summary>
        public int TotalCount { get; set; }
        
        /// <summary>
        /// From date filter (for reference)
        /// </summary>
        public DateTimeOffset FromDate { get; set; }
        
        /// <summary>
        /// To date filter (for reference)
        /// </summary>
        public DateTimeOffset ToDate { get; set; }
    }
}
