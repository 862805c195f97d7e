using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

/// <summary>
/// Service xuất Excel Báo cáo Kiểm soát Chi phí.
/// </summary>
public interface ICostControlExcelService
{
    /// <summary>
    /// Exports the cost control report for the given date range to an Excel result.
    /// </summary>
    Task<CostControlExcelResult> ExportAsync(DateTimeOffset startDate, DateTimeOffset endDate);
}
