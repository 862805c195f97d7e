/*
 * Sums order revenue per sales agency for orders created in an inclusive date range, optionally
 * limited to given agency ids. Grouping, counting and summing run in the database query, which
 * returns one row per agency ordered by agency id.
 */
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;
using Soldevel.BackEnd.Infrastructures.DTO.Reports.Items.Operations;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.OperationReports;

/// <summary>
/// Số tiền từng chi nhánh: đơn theo Order.SaleAgencyId, ngày lên đơn Order.CreatedTime trong
/// khoảng, tiền là OrderFin.TotalFeeAfterVat.
/// </summary>
public class BranchReportService : IBranchReportService
{
    private readonly IRepository<Order> _orderRepository;

    public BranchReportService(IRepository<Order> orderRepository)
    {
        _orderRepository = orderRepository;
    }

    public async Task<List<AgencyRevenueStatisticsItem>> GetAgencyRevenueStatisticsAsync(
        DateTimeOffset fromDate,
        DateTimeOffset toDate,
        IReadOnlyList<int>? agencyIds = null)
    {
        var query = _orderRepository.Query()
            .Where(o => o.CreatedTime >= fromDate && o.CreatedTime <= toDate);
        // A null or empty list applies no agency filter, so every agency is reported.
        if (agencyIds is { Count: > 0 })
        {
            // The ids are copied into a List, whose Contains the query provider translates into an
            // IN condition on SaleAgencyId.
            var ids = agencyIds.ToList();
            query = query.Where(o => ids.Contains(o.SaleAgencyId));
        }

        return await query
            .GroupBy(o => o.SaleAgencyId)
            .Select(g => new AgencyRevenueStatisticsItem
            {
                AgencyId = g.Key,
                OrderCount = g.LongCount(),
                TotalRevenue = g.Sum(o => o.OrderFin != null ? o.OrderFin.TotalFeeAfterVat : 0)
            })
            .OrderBy(r => r.AgencyId)
            .ToListAsync();
    }
}
