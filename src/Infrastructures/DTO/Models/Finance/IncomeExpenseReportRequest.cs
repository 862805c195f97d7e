namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance
{
    /// <summary>
    /// Request model để lọc báo cáo thu chi theo thời gian
    /// </summary>
    public class IncomeExpenseReportRequest
    {
        /// <summary>
        /// Thời gian bắt đầu thống kê
        /// </summary>
        public DateTimeOffset FromDate { get; set; }

        /// <summary>
        /// Thời gian kết thúc thống kê
        /// </summary>
        public DateTimeOffset ToDate { get; set; }
    }
}
