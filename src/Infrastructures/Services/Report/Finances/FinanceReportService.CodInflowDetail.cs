/*
 * Builds the COD inflow detail for a date range. It loads orders that have a COD amount above
 * zero, are past the not-collected stage, and are not canceled or returned. Each order's time is
 * its head COD time, or its COD collected time if there is none, and it is filtered and sorted
 * newest first on that time. The order ids then drive a second query for reconciliation codes,
 * which are joined in memory.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        public async Task<CashFlowInflowDetailResult> GetCodInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Both bounds are converted to local time and widened to whole days, so every moment
            // of the end date is included, and both bounds are inclusive.
            var startOfDay = DateTimeHelper.StartOfDay(startDate.ToLocalTime());
            var endOfDay = DateTimeHelper.EndOfDay(endDate.ToLocalTime());

            // ── COD ──
            var orders = await _orderRepository.Query()
                .Include(o => o.OrderFin)
                .Include(o => o.OrderTimeTrack)
                .Where(o => o.OrderFin != null
                    && o.OrderFin.CodStage != OrderFinEnum.OrderCodStage.NotCollectedYet && o.OrderFin.CollectAmount > 0
                    && (o.OrderOps == null || o.OrderOps.Status != OrderStatus.CanceledOrReturned))
                .Select(o => new
                {
                    o.Id,
                    OrderCode = o.Code,
                    HeadTime = o.OrderTimeTrack != null && o.OrderTimeTrack.HeadCodTime.HasValue
                        ? o.OrderTimeTrack.HeadCodTime.Value
                        : o.OrderFin.CodCollectedTime!.Value,
                    Fee = o.OrderFin.CollectAmount,
                    CashierUsername = o.OrderFin.CodCashierUsername
                })
                .Where(x => x.HeadTime >= startOfDay && x.HeadTime <= endOfDay)
                .OrderByDescending(x => x.HeadTime)
                .ToListAsync();

            // ── Reconciliation map ──
            var orderIds = orders.Select(x => x.Id).ToList();

            // An order linked to several reconciliations keeps only the first code returned;
            // orders with no link are absent from the map and get null below.
            var reconMap = (await _reconciliationOrderRepo.Query()
                .Where(ro => orderIds.Contains(ro.OrderId))
                .Select(ro => new { ro.OrderId, ro.Reconciliation.Code })
                .ToListAsync())
                .GroupBy(r => r.OrderId)
                .ToDictionary(g => g.Key, g => g.Select(x => x.Code).FirstOrDefault());

            var codItems = orders.Select(x => new CashFlowOrderDetailItem
            {
                OrderId = x.Id,
                OrderCode = x.OrderCode,
                HeadTime = x.HeadTime,
                Fee = x.Fee,
                CashierUsername = x.CashierUsername,
                ReconciliationCode = reconMap.GetValueOrDefault(x.Id)
            }).ToList();

            // The total is the sum of the orders' collect amounts, and zero when no order matches.
            return new CashFlowInflowDetailResult
            {
                Category = "COD",
                TotalAmount = codItems.Sum(x => x.Fee),
                Items = codItems
            };
        }
    }
}
