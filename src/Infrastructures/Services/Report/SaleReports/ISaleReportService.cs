using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

/// <summary>
/// Service báo cáo bán hàng.
/// </summary>
public interface ISaleReportService
{
    /// <summary>
    /// Thống kê doanh số bán hàng.
    /// </summary>
    Task<SaleRevenueResult> GetSaleRevenueStatisticsAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Thống kê doanh thu theo ngày.
    /// </summary>
    Task<OrderRevenueResult> GetOrderRevenueStatisticsByDateAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Thống kê doanh số theo ngày thu hộ.
    /// </summary>
    Task<OrderRevenueByCollectionDateResult> GetOrderRevenueByCollectionDateAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Thống kê doanh số theo từng nhân viên.
    /// </summary>
    Task<OrderRevenueBySaleResult> GetOrderRevenueBySaleAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Thống kê doanh số theo khách hàng.
    /// </summary>
    Task<CustomerRevenueResult> GetCustomerRevenueStatisticsAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Quyen hien/an cot doanh thu khach hang.
    /// </summary>
    Task<CustomerRevenuePermissionsResult> GetCustomerRevenuePermissionsAsync(int userId);
}
