/*
 * Reports three kinds of orders whose fee-collection settings lack a cashier (sender-pay,
 * receiver-pay and both-pay), each through a pair of methods that call stored procedures with
 * Dapper over one injected IDbConnection. The list methods send optional date bounds plus page
 * number and size, read a total-count result set followed by a page of rows, and wrap both with
 * paging figures. The overview methods send only the date bounds and map a single summary row.
 * Every result gets a RiskInfo built here in code, and the two methods of each pair build
 * identical texts under the same risk code.
 */
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Monitor;
using System.Data;
using System.Data.Common;

namespace Soldevel.BackEnd.Infrastructures.Services.Monitor
{
    /// <summary>
    /// Service cho Order Risk Detection
    /// Phát hiện đơn hàng có rủi ro về dữ liệu
    /// </summary>
    public class OrderRiskService : IOrderRiskService
    {
        /// <summary>
        /// The only state, shared by all six methods; the service never opens, closes or disposes
        /// it, so its lifetime belongs to whoever supplies it.
        /// </summary>
        private readonly IDbConnection _connection;

        public OrderRiskService(IDbConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Lấy đơn hàng có PayFeeType = SenderPay (thu người gửi) nhưng không có SourceFeeCashierId
        /// </summary>
        public async Task<OrderRiskResult> GetOrdersWithoutSourceCashierAsync(OrderRiskSearchParam param)
        {
            // Each date bound is added only when it has a value, so an unset bound is left out of
            // the call rather than passed as null.
            var parameters = new DynamicParameters();

            if (param.FromDate.HasValue)
                parameters.Add("@FromDate", param.FromDate.Value);
            
            if (param.ToDate.HasValue)
                parameters.Add("@ToDate", param.ToDate.Value);
            
            // Page number and size fall back to 1 and 50 when zero or negative: PageNumber -3 with
            // PageSize 0 sends 1 and 50. The same fallback is repeated when the result is built,
            // so both places must change together.
            parameters.Add("@PageNumber", param.PageNumber > 0 ? param.PageNumber : 1);
            parameters.Add("@PageSize", param.PageSize > 0 ? param.PageSize : 50);

            // The procedure must return the count result set first and the order rows second,
            // because the grid reader consumes them in sequence; swapping the two reads would map
            // the wrong set. The using disposes the reader when the method ends, after both reads.
            using var multi = await _connection.QueryMultipleAsync(
                "[dbo].[sp_GetOrdersWithoutSourceCashier]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // Đọc kết quả đầu tiên: tổng số bản ghi
            var totalRecords = await multi.ReadFirstOrDefaultAsync<int>();

            // Đọc kết quả thứ hai: danh sách đơn hàng
            var orders = (await multi.ReadAsync<OrderRiskItem>()).ToList();

            // TotalPages divides as double and rounds up: 101 records at page size 50 gives
            // Ceiling(2.02) = 3, and 0 records gives 0. Dividing by the fallback size means a
            // PageSize of 0 never reaches the division.
            return new OrderRiskResult
            {
                TotalRecords = totalRecords,
                PageNumber = param.PageNumber > 0 ? param.PageNumber : 1,
                PageSize = param.PageSize > 0 ? param.PageSize : 50,
                TotalPages = (int)Math.Ceiling((double)totalRecords / (param.PageSize > 0 ? param.PageSize : 50)),
                Orders = orders,
                RiskInfo = new RiskInfo
                {
                    Code = "NO_SOURCE_CASHIER",
                    Name = "Đơn thu người gửi thiếu thông tin Cashier",
                    Description = "Đơn hàng có PayFeeType = SenderPay (thu người gửi) nhưng không có SourceFeeCashierId",
                    Severity = "Critical",
                    Solution = "Cập nhật SourceFeeCashierId cho các đơn hàng này hoặc thay đổi PayFeeType"
                }
            };
        }

        /// <summary>
        /// Lấy tổng quan rủi ro cho đơn thu người gửi thiếu SourceFeeCashierId
        /// </summary>
        public async Task<OrderRiskOverview> GetOrderRiskOverviewAsync(DateTime? fromDate = null, DateTime? toDate = null)
        {
            // The overview takes no paging, only the optional date bounds, added under the same
            // rule as the list methods.
            var parameters = new DynamicParameters();
            
            if (fromDate.HasValue)
                parameters.Add("@FromDate", fromDate.Value);
            
            if (toDate.HasValue)
                parameters.Add("@ToDate", toDate.Value);

            // Expects one summary row; QueryFirstOrDefaultAsync yields null when the procedure
            // returns no rows.
            var result = await _connection.QueryFirstOrDefaultAsync<OrderRiskOverview>(
                "[dbo].[sp_GetOrdersWithoutSourceCashierOverview]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // With no row, a fresh overview with default values is returned instead of null, so
            // callers always receive an object carrying RiskInfo.
            result ??= new OrderRiskOverview();
            // RiskInfo is always overwritten here, whatever the row mapping set; its texts repeat
            // those in GetOrdersWithoutSourceCashierAsync and must be kept identical to them.
            result.RiskInfo = new RiskInfo
            {
                Code = "NO_SOURCE_CASHIER",
                Name = "Đơn thu người gửi thiếu thông tin Cashier",
                Description = "Đơn hàng có PayFeeType = SenderPay (thu người gửi) nhưng không có SourceFeeCashierId",
                Severity = "Critical",
                Solution = "Cập nhật SourceFeeCashierId cho các đơn hàng này hoặc thay đổi PayFeeType"
            };

            return result;
        }

        /// <summary>
        /// Lấy danh sách đơn hàng: PayFeeType = ReceiverPay (thu người nhận), đã thành công nhưng không có DestFeeCashierId
        /// </summary>
        public async Task<OrderRiskResult> GetOrdersWithoutDestCashierAsync(OrderRiskSearchParam param)
        {
            // Same parameter rules as the sender-pay list: optional dates, and page values falling
            // back to 1 and 50.
            var parameters = new DynamicParameters();
            
            if (param.FromDate.HasValue)
                parameters.Add("@FromDate", param.FromDate.Value);
            
            if (param.ToDate.HasValue)
                parameters.Add("@ToDate", param.ToDate.Value);
            
            parameters.Add("@PageNumber", param.PageNumber > 0 ? param.PageNumber : 1);
            parameters.Add("@PageSize", param.PageSize > 0 ? param.PageSize : 50);

            // This procedure must also return the count set before the rows, matching the read
            // order below.
            using var multi = await _connection.QueryMultipleAsync(
                "[dbo].[sp_GetOrdersWithoutDestCashier]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // Đọc kết quả đầu tiên: tổng số bản ghi
            var totalRecords = await multi.ReadFirstOrDefaultAsync<int>();

            // Đọc kết quả thứ hai: danh sách đơn hàng
            var orders = (await multi.ReadAsync<OrderRiskItem>()).ToList();

            // Same paging arithmetic as the sender-pay list; only the procedure and the
            // NO_DEST_CASHIER texts differ.
            return new OrderRiskResult
            {
                TotalRecords = totalRecords,
                PageNumber = param.PageNumber > 0 ? param.PageNumber : 1,
                PageSize = param.PageSize > 0 ? param.PageSize : 50,
                TotalPages = (int)Math.Ceiling((double)totalRecords / (param.PageSize > 0 ? param.PageSize : 50)),
                Orders = orders,
                RiskInfo = new RiskInfo
                {
                    Code = "NO_DEST_CASHIER",
                    Name = "Đơn thu người nhận thiếu thông tin Cashier",
                    Description = "Đơn hàng có PayFeeType = ReceiverPay (thu người nhận), đã thành công nhưng không có DestFeeCashierId",
                    Severity = "Critical",
                    Solution = "Cập nhật DestFeeCashierId cho các đơn hàng này hoặc thay đổi PayFeeType"
                }
            };
        }

        /// <summary>
        /// Lấy tổng quan rủi ro cho đơn thu người nhận thiếu DestFeeCashierId
        /// </summary>
        public async Task<OrderRiskOverview> GetOrderRiskOverviewForDestCashierAsync(DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Only the optional date bounds are sent for the receiver-pay overview.
            var parameters = new DynamicParameters();
            
            if (fromDate.HasValue)
                parameters.Add("@FromDate", fromDate.Value);
            
            if (toDate.HasValue)
                parameters.Add("@ToDate", toDate.Value);

            var result = await _connection.QueryFirstOrDefaultAsync<OrderRiskOverview>(
                "[dbo].[sp_GetOrdersWithoutDestCashierOverview]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // A missing summary row becomes an empty overview, so the RiskInfo assignment below
            // never meets null.
            result ??= new OrderRiskOverview();
            // These texts must match those built in GetOrdersWithoutDestCashierAsync.
            result.RiskInfo = new RiskInfo
            {
                Code = "NO_DEST_CASHIER",
                Name = "Đơn thu người nhận thiếu thông tin Cashier",
                Description = "Đơn hàng có PayFeeType = ReceiverPay (thu người nhận), đã thành công nhưng không có DestFeeCashierId",
                Severity = "Critical",
                Solution = "Cập nhật DestFeeCashierId cho các đơn hàng này hoặc thay đổi PayFeeType"
            };

            return result;
        }

        /// <summary>
        /// Lấy danh sách đơn hàng: PayFeeType = BothPay (thu cả 2 đầu), đã thành công nhưng thiếu Cashier (Source hoặc Dest hoặc cả 2)
        /// </summary>
        public async Task<OrderRiskResult> GetOrdersBothPayWithoutCashierAsync(OrderRiskSearchParam param)
        {
            // Same parameter rules again; the both-pay procedure covers an order missing the
            // source cashier, the dest cashier or both, so one list holds all three cases.
            var parameters = new DynamicParameters();
            
            if (param.FromDate.HasValue)
                parameters.Add("@FromDate", param.FromDate.Value);
            
            if (param.ToDate.HasValue)
                parameters.Add("@ToDate", param.ToDate.Value);
            
            parameters.Add("@PageNumber", param.PageNumber > 0 ? param.PageNumber : 1);
            parameters.Add("@PageSize", param.PageSize > 0 ? param.PageSize : 50);

            // The count set must come before the rows here as well.
            using var multi = await _connection.QueryMultipleAsync(
                "[dbo].[sp_GetOrdersBothPayWithoutCashier]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // Đọc kết quả đầu tiên: tổng số bản ghi
            var totalRecords = await multi.ReadFirstOrDefaultAsync<int>();

            // Đọc kết quả thứ hai: danh sách đơn hàng
            var orders = (await multi.ReadAsync<OrderRiskItem>()).ToList();

            // Same paging arithmetic; for example 250 records at page size 50 gives exactly 5
            // pages.
            return new OrderRiskResult
            {
                TotalRecords = totalRecords,
                PageNumber = param.PageNumber > 0 ? param.PageNumber : 1,
                PageSize = param.PageSize > 0 ? param.PageSize : 50,
                TotalPages = (int)Math.Ceiling((double)totalRecords / (param.PageSize > 0 ? param.PageSize : 50)),
                Orders = orders,
                RiskInfo = new RiskInfo
                {
                    Code = "BOTH_PAY_MISSING_CASHIER",
                    Name = "Đơn thu cả 2 đầu thiếu thông tin Cashier",
                    Description = "Đơn hàng có PayFeeType = BothPay (thu cả 2 đầu), đã thành công nhưng thiếu SourceFeeCashierId hoặc DestFeeCashierId",
                    Severity = "Critical",
                    Solution = "Cập nhật SourceFeeCashierId và/hoặc DestFeeCashierId cho các đơn hàng này"
                }
            };
        }

        /// <summary>
        /// Lấy tổng quan rủi ro cho đơn thu cả 2 đầu thiếu Cashier
        /// </summary>
        public async Task<OrderRiskOverview> GetOrderRiskOverviewForBothPayAsync(DateTime? fromDate = null, DateTime? toDate = null)
        {
            // Only the optional date bounds are sent for the both-pay overview.
            var parameters = new DynamicParameters();
            
            if (fromDate.HasValue)
                parameters.Add("@FromDate", fromDate.Value);
            
            if (toDate.HasValue)
                parameters.Add("@ToDate", toDate.Value);

            var result = await _connection.QueryFirstOrDefaultAsync<OrderRiskOverview>(
                "[dbo].[sp_GetOrdersBothPayWithoutCashierOverview]",
                parameters,
                commandType: CommandType.StoredProcedure);

            // A missing summary row becomes an empty overview before RiskInfo is set.
            result ??= new OrderRiskOverview();
            // These texts must match those built in GetOrdersBothPayWithoutCashierAsync.
            result.RiskInfo = new RiskInfo
            {
                Code = "BOTH_PAY_MISSING_CASHIER",
                Name = "Đơn thu cả 2 đầu thiếu thông tin Cashier",
                Description = "Đơn hàng có PayFeeType = BothPay (thu cả 2 đầu), đã thành công nhưng thiếu SourceFeeCashierId hoặc DestFeeCashierId",
                Severity = "Critical",
                Solution = "Cập nhật SourceFeeCashierId và/hoặc DestFeeCashierId cho các đơn hàng này"
            };

            return result;
        }
    }
}
