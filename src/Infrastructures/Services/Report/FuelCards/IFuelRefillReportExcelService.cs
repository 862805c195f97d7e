using Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards;

/// <summary>
/// Service xuất Excel Báo cáo nạp tiền thẻ xăng theo 3 tab:
/// tài xế / ngày / xe.
/// </summary>
public interface IFuelRefillReportExcelService
{
    /// <summary>
    /// Xuất Excel theo tài xế, lọc và sắp xếp giống báo cáo hiện tại.
    /// </summary>
    Task<FuelRefillReportExcelResult> ExportByDriverAsync(SmartTableParam param);

    /// <summary>
    /// Xuất Excel theo ngày, lọc và sắp xếp giống báo cáo hiện tại.
    /// </summary>
    Task<FuelRefillReportExcelResult> ExportByDateAsync(SmartTableParam param);

    /// <summary>
    /// Xuất Excel theo xe, lọc và sắp xếp giống báo cáo hiện tại.
    /// </summary>
    Task<FuelRefillReportExcelResult> ExportByTruckAsync(SmartTableParam param);
}
