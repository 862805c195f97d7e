/*
 * Builds a detail list of fee payments received in a date range. It loads orders that are not
 * cancelled, have finance and time-tracking data, and are not of the CodDeductFee pay type.
 * Depending on its pay type, each order then yields zero, one or two dated payment rows. Rows
 * outside the range are dropped and the rest are sorted newest first. Each row gets a
 * reconciliation code where one exists, and all rows are summed into a result labelled "Fee".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Report.Finances
{
    public partial class FinanceReportService : IFinanceReportService
    {
        public async Task<CashFlowInflowDetailResult> GetFeeInflowDetailAsync(DateTimeOffset startDate, DateTimeOffset endDate)
        {
            // Both bounds are converted to local time and passed through the day helpers. Every
            // range check below includes both ends.
            var localStart = DateTimeHelper.StartOfDay(startDate.ToLocalTime());
            var localEnd = DateTimeHelper.EndOfDay(endDate.ToLocalTime());

            // The whole filtered result is loaded into memory before the per-type split below.
            // TotalFee is computed in the query as the fee components minus Discount: for example,
            // Fee 30 plus CodFee 5 minus Discount 10, with the other parts at 0, gives 25.
            var ordersWithPayments = await _orderRepository.Query()
                .Include(o => o.OrderFin)
                .Include(o => o.OrderTimeTrack)
                .Where(o => o.OrderFin != null && o.OrderTimeTrack != null &&
                            o.OrderFin.PayFeeType != OrderFinEnum.PayFeeType.CodDeductFee &&
                            (o.OrderOps == null || o.OrderOps.Status != OrderStatus.Cancel))
                .Select(o => new
                {
                    Id = o.Id,
                    Code = o.Code,
                    PayFeeType = o.OrderFin.PayFeeType,
                    SourceFee = o.OrderFin.SourceFee,
                    DestFee = o.OrderFin.DestFee,
                    TotalFee = o.OrderFin.Fee +
                               o.OrderFin.PickupSubFee +
                               o.OrderFin.DeliverySubFee +
                               o.OrderFin.CodFee +
                               o.OrderFin.InsuranceFee +
                               o.OrderFin.ReturnFee -
                               o.OrderFin.Discount,
                    HeadSourceFeeTime = o.OrderTimeTrack.HeadSourceFeeTime,
                    HeadDestFeeTime = o.OrderTimeTrack.HeadDestFeeTime,
                    HeadTransferFeeTime = o.OrderTimeTrack.HeadTransferFeeTime,
                    SourceFeeCashierUsername = o.OrderFin.SourceFeeCashierUsername,
                    DestFeeCashierUsername = o.OrderFin.DestFeeCashierUsername,
                    TransferFeeCashierUsername = o.OrderFin.TransferFeeCashierUsername
                })
                .ToListAsync();

            // Each tuple is one received payment, and an order may appear more than once.
            var inflowPayments = new List<(DateTimeOffset date, string cashier, int orderId, string orderCode, decimal amount, OrderFinEnum.PayFeeType type)>();

            foreach (var p in ordersWithPayments)
            {
                // For the All pay type, the source and destination portions are recorded
                // separately, each with its own time and cashier, so one order can produce two
                // rows. TotalFee is not used in this branch.
                if (p.PayFeeType == OrderFinEnum.PayFeeType.All)
                {
                    // A portion counts only if it is positive, its time is set and that time falls
                    // inside the range.
                    if (p.SourceFee > 0 && p.HeadSourceFeeTime.HasValue &&
                        p.HeadSourceFeeTime.Value >= localStart && p.HeadSourceFeeTime.Value <= localEnd)
                        inflowPayments.Add((p.HeadSourceFeeTime.Value, p.SourceFeeCashierUsername ?? "", p.Id, p.Code, p.SourceFee, p.PayFeeType));

                    if (p.DestFee > 0 && p.HeadDestFeeTime.HasValue &&
                        p.HeadDestFeeTime.Value >= localStart && p.HeadDestFeeTime.Value <= localEnd)
                        inflowPayments.Add((p.HeadDestFeeTime.Value, p.DestFeeCashierUsername ?? "", p.Id, p.Code, p.DestFee, p.PayFeeType));
                }
                else
                {
                    // Other and DestCashierSource share the transfer time and cashier. Any
                    // unlisted type gets a null time, so it never passes the check further down.
                    var relevantTime = p.PayFeeType switch
                    {
                        OrderFinEnum.PayFeeType.Source => p.HeadSourceFeeTime,
                        OrderFinEnum.PayFeeType.Dest => p.HeadDestFeeTime,
                        OrderFinEnum.PayFeeType.Other or OrderFinEnum.PayFeeType.DestCashierSource => p.HeadTransferFeeTime,
                        _ => (DateTimeOffset?)null
                    };

                    var relevantCashier = p.PayFeeType switch
                    {
                        OrderFinEnum.PayFeeType.Source => p.SourceFeeCashierUsername,
                        OrderFinEnum.PayFeeType.Dest => p.DestFeeCashierUsername,
                        OrderFinEnum.PayFeeType.Other or OrderFinEnum.PayFeeType.DestCashierSource => p.TransferFeeCashierUsername,
                        _ => string.Empty
                    };

                    // Orders whose computed total is zero or negative, such as when Discount
                    // exceeds the fees, produce no row.
                    if (relevantTime.HasValue && relevantTime.Value >= localStart && relevantTime.Value <= localEnd && p.TotalFee > 0)
                    {
                        inflowPayments.Add((relevantTime.Value, relevantCashier ?? string.Empty, p.Id, p.Code, p.TotalFee, p.PayFeeType));
                    }
                }
            }

            // Rows are ordered by payment time, newest first, and the output items keep this
            // order.
            inflowPayments = inflowPayments.OrderByDescending(x => x.date).ToList();

            // Ids are made distinct so that an order with two rows is looked up only once.
            var orderIds = inflowPayments.Select(x => x.orderId).Distinct().ToList();
            var reconMap = await _reconciliationOrderRepo.Query()
                .Where(ro => orderIds.Contains(ro.OrderId))
                .Select(ro => new { ro.OrderId, ro.Reconciliation.Code })
                .ToListAsync();

            // When an order has several reconciliation records, only the first code returned is
            // kept. Orders with none get a null ReconciliationCode in the output.
            var reconMapDict = reconMap.GroupBy(r => r.OrderId)
                                       .ToDictionary(g => g.Key, g => g.Select(x => x.Code).FirstOrDefault());

            // The cashier username is placed in CashierUsername.
            var items = inflowPayments.Select(x => new CashFlowOrderDetailItem
            {
                CashierUsername = x.cashier,
                HeadTime = x.date,
                OrderId = x.orderId,
                OrderCode = x.orderCode,
                PayFeeType = x.type.GetDescription(),
                Fee = x.amount,
                ReconciliationCode = reconMapDict.TryGetValue(x.orderId, out var recon) ? recon : null
            }).ToList();

            // TotalAmount sums every row, so an All order with both portions in range adds both
            // amounts.
            return new CashFlowInflowDetailResult
            {
                Category = "Fee",
                Items = items,
                TotalAmount = items.Sum(x => x.Fee)
            };
        }
    }
}
