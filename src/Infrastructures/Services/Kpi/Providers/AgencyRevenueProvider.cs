/*
 * Computes agency revenue by passing the period and the resolved agency scope to the branch report
 * service. It then adds up TotalRevenue across the per-agency rows that come back. The JSON detail
 * records the stored procedure, the fact that dates are based on order creation time, the scope,
 * the number of rows returned and the total order count.
 */
using Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;
using Newtonsoft.Json;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi.Providers;

/// <summary>
/// agency.revenue — Doanh thu chi nhánh (sp_GetAgencyRevenueStatistics — Order.SaleAgencyId +
/// OrderFin.TotalFeeAfterVat), cộng TotalRevenue của các chi nhánh trong phạm vi.
/// </summary>
public class AgencyRevenueProvider : AgencyScopedProviderBase
{
    private readonly IBranchReportService _branchReportService;

    public AgencyRevenueProvider(IKpiAgencyScopeResolver scopeResolver, IBranchReportService branchReportService)
        : base(scopeResolver)
    {
        _branchReportService = branchReportService;
    }

    public override string Code => KpiSourceCodes.AgencyRevenue;

    public override async Task<KpiActualResult> GetActualAsync(KpiActualContext context)
    {
        // Chi nhánh trong phạm vi được chốt.
        var agencyIds = await ResolveScopeAsync(context);
        var revenueRows = await _branchReportService.GetAgencyRevenueStatisticsAsync(context.FromDate, context.ToDate, agencyIds);

        // Rows with revenues of 1,000 and 2,500 give an actual value of 3,500.
        var totalRevenue = revenueRows.Sum(r => r.TotalRevenue);
        // agencyCount counts the rows returned by the report, not the entries in agencyIds.
        return KpiActualResult.From(totalRevenue, JsonConvert.SerializeObject(new
        {
            storeProcedure = "sp_GetAgencyRevenueStatistics (Order.SaleAgencyId + OrderFin.TotalFeeAfterVat)",
            dateBasisNote = "Order.CreatedTime — ngày lên đơn",
            context.FromDate,
            context.ToDate,
            context.SubjectId,
            agencyIds,
            agencyCount = revenueRows.Count,
            totalOrderCount = revenueRows.Sum(r => r.OrderCount)
        }));
    }
}
