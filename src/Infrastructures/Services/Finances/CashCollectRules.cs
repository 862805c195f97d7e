/*
 * Works out how much money a user still holds on an order, and checks cash-collect requests and
 * transfer-slip lines against the current order finance records. HeldBy is the only source of
 * amounts: PlanCollect calls it for each requested order, fails the whole batch if any requested
 * amount differs from it, and otherwise builds the plan from its values rather than the client's.
 * VerifySlip works the other way and requires each claimed amount to be at RequestSuccess already.
 */
using System.Collections.Generic;
using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Lada.Framework.Data.Domains.Orders;
using static Lada.Framework.Data.Enums.OrderFinEnum;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    public static class CashCollectRules
    {
        /// <summary>
        /// Caps how many order codes the stale-money message lists; with 7 stale orders, the first
        /// 5 are shown followed by ", ...".
        /// </summary>
        private const int MaxCodesInMessage = 5;

        /// <summary>
        /// Each of the three parts counts only when its cashier id equals holderUserId, its amount
        /// is positive, and its stage is below the collector's stage in enum order and is not
        /// RequestSuccess; otherwise that part is 0.
        /// </summary>
        public static HeldAmounts HeldBy(OrderFin fin, int holderUserId,
            OrderFeeStage collectorFeeStage, OrderCodStage collectorCodStage)
        {
            // A missing or deleted record, or a user id of zero or less, gives the default
            // HeldAmounts.
            if (fin == null || fin.IsDeleted || holderUserId <= 0)
            {
                return default;
            }

            decimal codHeld = fin.CodCashierId == holderUserId
                && fin.CollectAmount > 0m
                && fin.CodStage < collectorCodStage
                && fin.CodStage != OrderCodStage.RequestSuccess
                    ? fin.CollectAmount
                    : 0m;

            decimal sourceHeld = fin.SourceFeeCashierId == holderUserId
                && fin.SourceFee > 0m
                && fin.SourceFeeStage < collectorFeeStage
                && fin.SourceFeeStage != OrderFeeStage.RequestSuccess
                    ? fin.SourceFee
                    : 0m;

            decimal destHeld = fin.DestFeeCashierId == holderUserId
                && fin.DestFee > 0m
                && fin.DestFeeStage < collectorFeeStage
                && fin.DestFeeStage != OrderFeeStage.RequestSuccess
                    ? fin.DestFee
                    : 0m;

            return new HeldAmounts(codHeld, sourceHeld, destHeld);
        }

        /// <summary>
        /// The checks run in order: a payer is chosen, the list is not empty, no row is null or
        /// negative, at least one row has money, no id repeats, every positive amount still matches
        /// HeldBy, and cashAmount fits the plan total; the first check that fails returns its
        /// message.
        /// </summary>
        public static CashCollectPlan PlanCollect(
            IReadOnlyList<CollectCashierOrderModel> requested,
            IReadOnlyCollection<OrderFin> current,
            int fromUserId,
            OrderFeeStage collectorFeeStage,
            OrderCodStage collectorCodStage,
            decimal cashAmount)
        {
            if (fromUserId <= 0)
            {
                return CashCollectPlan.Fail("Chưa chọn người nộp tiền.");
            }

            if (requested == null || requested.Count == 0)
            {
                return CashCollectPlan.Fail("Không có đơn hàng nào có tiền cần thu.");
            }

            if (requested.Any(o => o == null || o.CodAmount < 0m || o.SourceFee < 0m || o.DestFee < 0m))
            {
                return CashCollectPlan.Fail("Số tiền của đơn không hợp lệ.");
            }

            // Chỉ chấp nhận các dòng có tiền thật, phòng client gửi kèm đơn 0đ.
            var requestedOrders = requested
                .Where(o => o.SourceFee > 0m || o.DestFee > 0m || o.CodAmount > 0m)
                .ToList();

            if (requestedOrders.Count == 0)
            {
                return CashCollectPlan.Fail("Không có đơn hàng nào có tiền cần thu.");
            }

            // Repeated ids are looked for only after the zero rows are dropped, so a repeated
            // all-zero row does not fail the batch.
            if (requestedOrders.GroupBy(o => o.Id).Any(g => g.Count() > 1))
            {
                return CashCollectPlan.Fail("Danh sách đơn bị lặp. Vui lòng tải lại rồi thu lại.");
            }

            var currentByOrder = current
                .GroupBy(f => f.Id)
                .ToDictionary(g => g.Key, g => g.First());

            var stale = new List<string>();
            var validated = new List<CollectCashierOrderModel>();

            foreach (var item in requestedOrders)
            {
                currentByOrder.TryGetValue(item.Id, out var fin);

                // Server tự lấy số tiền: client chỉ nói NỘP CHO AI, còn "nộp bao nhiêu"
                // thì đọc từ đơn.
                var held = HeldBy(fin, fromUserId, collectorFeeStage, collectorCodStage);
                // Only the parts the client asked to collect are compared: asking for COD 100000
                // when HeldBy now gives 120000 marks the order stale, while a source fee of 0 is
                // ignored even if the record holds one.
                var moneyChanged =
                    (item.CodAmount > 0m && item.CodAmount != held.Cod)
                    || (item.SourceFee > 0m && item.SourceFee != held.SourceFee)
                    || (item.DestFee > 0m && item.DestFee != held.DestFee);

                if (moneyChanged)
                {
                    stale.Add(string.IsNullOrWhiteSpace(item.Code) ? $"#{item.Id}" : item.Code);
                    continue;
                }

                // The amounts come from HeldBy, not from the request, and a part the client left
                // at 0 stays 0.
                validated.Add(new CollectCashierOrderModel
                {
                    Id = item.Id,
                    Code = item.Code,
                    CodAmount = item.CodAmount > 0m ? held.Cod : 0m,
                    SourceFee = item.SourceFee > 0m ? held.SourceFee : 0m,
                    DestFee = item.DestFee > 0m ? held.DestFee : 0m
                });
            }

            // One stale order fails the whole batch, so no partial collection is planned.
            if (stale.Count > 0)
            {
                var shown = string.Join(", ", stale.Take(MaxCodesInMessage)) + (stale.Count > MaxCodesInMessage ? ", ..." : "");
                return CashCollectPlan.Fail($"Tiền đang cầm đã thay đổi so với lúc mở ({stale.Count} đơn: {shown}). Vui lòng tải lại rồi thu lại.");
            }

            // The plan is built first because its TotalAmount is the upper bound for cashAmount;
            // for example, a total of 300000 allows cash from 0 to 300000 inclusive.
            var plan = CashCollectPlan.Ok(validated, cashAmount);

            if (cashAmount < 0m || cashAmount > plan.TotalAmount)
            {
                return CashCollectPlan.Fail($"Tiền mặt phải nằm trong khoảng 0 đến {plan.TotalAmount:N0} đ.");
            }

            return plan;
        }

        /// <summary>
        /// Ảnh chuyển khoản PHẢI chứng minh được từng khoản tài xế định nộp.
        /// Trả danh sách mã đơn mà ảnh không chứng minh được.
        /// </summary>
        public static IReadOnlyList<string> VerifySlip(
            IEnumerable<Lada.Framework.Data.Domains.Finance.DriverTransferSlipOrder> slipOrders,
            IReadOnlyCollection<Lada.Framework.Data.Domains.Orders.OrderFin> current,
            int driverUserId)
        {
            var currentByOrder = current
                .GroupBy(f => f.Id)
                .ToDictionary(g => g.Key, g => g.First());

            var failed = new List<string>();

            foreach (var slip in slipOrders)
            {
                currentByOrder.TryGetValue(slip.OrderId, out var fin);

                // A part passes when the slip claims nothing for it; a positive claim needs the
                // record assigned to the driver, already at RequestSuccess, and an exactly equal
                // amount, which is the opposite of the stage rule in HeldBy.
                var codOk = slip.CodAmount <= 0m
                    || (fin != null
                        && fin.CodCashierId == driverUserId
                        && fin.CodStage == OrderCodStage.RequestSuccess
                        && fin.CollectAmount == slip.CodAmount);

                var sourceOk = slip.SourceFeeAmount <= 0m
                    || (fin != null
                        && fin.SourceFeeCashierId == driverUserId
                        && fin.SourceFeeStage == OrderFeeStage.RequestSuccess
                        && fin.SourceFee == slip.SourceFeeAmount);

                var destOk = slip.DestFeeAmount <= 0m
                    || (fin != null
                        && fin.DestFeeCashierId == driverUserId
                        && fin.DestFeeStage == OrderFeeStage.RequestSuccess
                        && fin.DestFee == slip.DestFeeAmount);

                // A line with no matching record, or with a deleted one, fails even when all of
                // its amounts are zero.
                var sound = fin != null && !fin.IsDeleted && codOk && sourceOk && destOk;

                if (!sound)
                {
                    failed.Add(string.IsNullOrWhiteSpace(slip.OrderCode) ? $"#{slip.OrderId}" : slip.OrderCode);
                }
            }

            return failed;
        }
    }
}
