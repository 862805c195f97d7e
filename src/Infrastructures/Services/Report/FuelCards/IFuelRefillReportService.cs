using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.FuelCards;

/// <summary>
/// Service báo cáo nạp tiền thẻ xăng.
/// 3 tab: Tài xế / Ngày / Xe.
/// </summary>
public interface IFuelRefillReportService
{
    /// <summary>
    /// Báo cáo theo tài xế (1 dòng / tài xế).
    /// </summary>
    Task<FuelRefillReportByDriverResult> GetFuelRefillReportByDriverAsync(SmartTableParam param);

    /// <summary>
    /// Báo cáo theo ngày (1 dòng / ngày, mở rộng → từng giao dịch).
    /// </summary>
    Task<FuelRefillReportByDateResult> GetFuelRefillReportByDateAsync(SmartTableParam param);

    /// <summary>
    /// Báo cáo theo xe (1 dòng / xe).
    /// </summary>
    Task<FuelRefillReportByTruckResult> GetFuelRefillReportByTruckAsync(SmartTableParam param);
}
