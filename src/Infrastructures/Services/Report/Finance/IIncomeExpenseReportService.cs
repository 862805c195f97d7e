using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finance;

/// <summary>
/// Service báo cáo Tài Chính - Lãi Lỗ (Income & Expense Report).
/// Tổng hợp doanh thu và chi phí trong khoảng thời gian (dựa trên Order.CollectionDate),
/// nhóm theo tháng, rồi tính lãi hiện trạng (chưa trừ giá vốn).
/// </summary>
public interface IIncomeExpenseReportService
{
    /// <summary>
    /// Lấy dữ liệu báo cáo Tài Chính - Lãi Lỗ.
    /// </summary>
    Task<IncomeExpenseReportResult> GetIncomeExpenseReportAsync(IncomeExpenseReportRequest request, int userId);
}
