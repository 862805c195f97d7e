using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Orders;

/// <summary>
/// Service báo cáo đơn hàng.
/// </summary>
public interface IOrderReportService
{
    /// <summary>
    /// Báo cáo sản lượng.
    /// </summary>
    Task<OrderProductionResult> GetOrderProductionAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo công nợ bán hàng.
    /// </summary>
    Task<SaleDebtResult> GetSaleDebtReportAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo theo tuyến.
    /// </summary>
    Task<OrderReportByRouteResult> GetOrderReportByRouteAsync(SmartTableParam param, int userId);
}
