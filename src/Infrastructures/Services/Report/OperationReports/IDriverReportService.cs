using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;

/// <summary>
/// Service báo cáo tài xế.
/// </summary>
public interface IDriverReportService
{
    /// <summary>
    /// Báo cáo == Năng suất tài xế ngày.
    /// </summary>
    Task<DriverProductivityReportByDateResult> GetDriverProductivityReportByDateAsync(SmartTableParam param, int userId);
}
