using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Results;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.SaleReports;

/// <summary>
/// Service báo cáo doanh thu theo đại lý / team / phường.
/// </summary>
public interface IOrderRevenueDimensionReportService
{
    /// <summary>
    /// Báo cáo == Doanh thu theo đại lý.
    /// </summary>
    Task<OrderRevenueDimensionResult<OrderRevenueByAgencyItem>> GetByAgencyAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo == Doanh thu team.
    /// </summary>
    Task<OrderRevenueDimensionResult<OrderRevenueByTeamItem>> GetByTeamAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo == Doanh thu phường.
    /// </summary>
    Task<OrderRevenueDimensionResult<OrderRevenueByWardItem>> GetByWardAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Báo cáo == Chi tiết doanh thu theo đơn hàng.
    /// </summary>
    Task<OrderRevenueDetailResult> GetDetailAsync(SmartTableParam param, int userId);

    /// <summary>
    /// Dropdown filter cho màn hình báo cáo doanh thu.
    /// </summary>
    Task<OrderRevenueFilterOptionsResult> GetFilterOptionsAsync(int userId);
}
