using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

/// <summary>
/// Service xuất Excel 3 báo cáo doanh thu theo đại lý / team / phường.
/// </summary>
public interface IOrderRevenueDimensionExcelService
{
    /// <summary>
    /// Xuất doanh thu theo đại lý.
    /// </summary>
    Task<OrderRevenueExcelFileResult> ExportByAgencyAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Xuất doanh thu theo team.
    /// </summary>
    Task<OrderRevenueExcelFileResult> ExportByTeamAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Xuất doanh thu theo phường.
    /// </summary>
    Task<OrderRevenueExcelFileResult> ExportByWardAsync(SmartTableParam param, int userId);
}
