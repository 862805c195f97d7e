using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances;

/// <summary>
/// Service xuất Excel báo cáo Dòng tiền.
/// </summary>
public interface ICashFlowExcelService
{
    /// <summary>
    /// Xuất file Excel báo cáo Dòng tiền trong khoảng thời gian, theo chế độ xem dòng thời gian.
    /// </summary>
    /// <param name="startDate">Ngày bắt đầu.</param>
    /// <param name="endDate">Ngày kết thúc.</param>
    /// <param name="viewMode">Chế độ xem dòng thời gian: day|week|month|quarter|year|custom.</param>
    Task<CashFlowExcelResult> ExportAsync(DateTimeOffset startDate, DateTimeOffset endDate, string viewMode);
}
