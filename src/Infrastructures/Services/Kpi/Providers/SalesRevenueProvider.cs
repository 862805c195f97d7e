/*
 * Runs one stored procedure through Dapper for a sales user and date range, then sums one column
 * of the returned rows into the KPI actual. The base class owns the query and the evidence. Each
 * subclass supplies its code, the column to read and the column's name, so revenue and order count
 * share one pipeline.
 */
using System.Data;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Orders;
using Lada.Framework.Data.Enums;
using Dapper;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers
{
    /// <summary>
    /// Base provider for sp_GetOrderRevenueStatisticsBySale_Optimized. Sub-classes mở ra 2 code
    /// sales.revenue (TotalRevenue) và sales.order-count (TotalOrders) mà không cần query 2 lần.
    /// Plan §7.11b: Actual tính từ Order.PayTime trong kỳ (tiền mặt thực tế, KHÔNG phải ngày tạo đơn).
    /// </summary>
    public abstract class SalesRevenueProviderBase : IKpiActualProvider
    {
        private const string StoreName = "sp_GetOrderRevenueStatisticsBySale_Optimized";
        private readonly IDbConnection _dbConnection;

        public abstract string Code { get; }
        /// <summary>
        /// Projects one result row to the value being summed; subclasses pick the column.
        /// </summary>
        protected abstract decimal ValueOf(OrderRevenueBySaleItem row);

        /// <summary>Tên cột nguồn trong SP (ghi vào metadata để trace).</summary>
        protected abstract string SourceColumnName { get; }

        protected SalesRevenueProviderBase(IDbConnection dbConnection)
        {
            _dbConnection = dbConnection;
        }

        public KpiSubjectKind AppliesTo => KpiSubjectKind.User;

        public async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
        {
            DynamicParameters param = new DynamicParameters();
            // Both dates are cut to .Date, so any time of day is dropped before reaching the
            // procedure; whether EndDate is inclusive is decided inside the procedure.
            param.Add("StartDate", context.FromDate.Date);
            param.Add("EndDate", context.ToDate.Date);
            param.Add("SaleId", context.SubjectId);

            var data = (await _dbConnection.QueryAsync<OrderRevenueBySaleItem>(
                StoreName, param, commandType: CommandType.StoredProcedure)).ToList();

            // Rows are summed, so a user with no rows yields 0. For example, rows with
            // TotalRevenue 100 and 250 give 350.
            var value = data.Sum(ValueOf);

            var evidence = new
            {
                Theo = StoreName,
                SP_Column = SourceColumnName,
                Tu_Ngay = context.FromDate.Date,
                Den_Ngay = context.ToDate.Date,
                SaleId = context.SubjectId,
                Luu_y = "Thời điểm thu được tiền, không phải ngày tạo đơn (plan §7.11b)"
            };

            return KpiActualResult.From(value, Newtonsoft.Json.JsonConvert.SerializeObject(evidence));
        }
    }

    public class SalesRevenueProvider : SalesRevenueProviderBase
    {
        public SalesRevenueProvider(IDbConnection dbConnection) : base(dbConnection) { }
        public override string Code => KpiSourceCodes.SalesRevenue;
        /// <summary>
        /// nameof keeps the evidence column label in step with the property that ValueOf actually
        /// reads.
        /// </summary>
        protected override string SourceColumnName => nameof(OrderRevenueBySaleItem.TotalRevenue);
        protected override decimal ValueOf(OrderRevenueBySaleItem row) => row.TotalRevenue;
    }

    public class SalesOrderCountProvider : SalesRevenueProviderBase
    {
        public SalesOrderCountProvider(IDbConnection dbConnection) : base(dbConnection) { }
        public override string Code => KpiSourceCodes.SalesOrderCount;
        protected override string SourceColumnName => nameof(OrderRevenueBySaleItem.TotalOrders);
        /// <summary>
        /// The order count is returned as a decimal so it fits the shared result type.
        /// </summary>
        protected override decimal ValueOf(OrderRevenueBySaleItem row) => row.TotalOrders;
    }
}
