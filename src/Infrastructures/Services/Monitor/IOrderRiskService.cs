using Soldevel.BackEnd.Infrastructures.DTO.Models.Monitor;

namespace Soldevel.BackEnd.Infrastructures.Services.Monitor;

/// <summary>
/// Three kinds of risk over orders, each with a paged search and a date-bounded overview.
/// </summary>
public interface IOrderRiskService
{
    // Risk #1 - orders with no source cashier recorded
    Task<OrderRiskResult> GetOrdersWithoutSourceCashierAsync(OrderRiskSearchParam param);
    /// <summary>
    /// Both dates are optional; null leaves that side of the range open.
    /// </summary>
    Task<OrderRiskOverview> GetOrderRiskOverviewAsync(DateTime? fromDate = null, DateTime? toDate = null);

    // Risk #2 - orders with no dest cashier recorded
    Task<OrderRiskResult> GetOrdersWithoutDestCashierAsync(OrderRiskSearchParam param);
    Task<OrderRiskOverview> GetOrderRiskOverviewForDestCashierAsync(DateTime? fromDate = null, DateTime? toDate = null);

    // Risk #3 - both Pay.Sell and Pay.Buy recorded, yet source/dest cashier is still empty
    Task<OrderRiskResult> GetOrdersBothPayWithoutCashierAsync(OrderRiskSearchParam param);
    Task<OrderRiskOverview> GetOrderRiskOverviewForBothPayAsync(DateTime? fromDate = null, DateTime? toDate = null);
}
