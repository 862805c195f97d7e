namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    /// <summary>
    /// Dịch vụ xử lý logic cho báo cáo tài chính.
    /// </summary>
    public partial class FinanceReportService : IFinanceReportService
    {
    }
}
