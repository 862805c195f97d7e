/*
 * Rejects a customer reconciliation slip. It loads the slip with its details, refuses slips that
 * are already confirmed or rejected, marks it rejected, stores the reason as the internal note and
 * saves it. It then releases franchise debts tied to the slip if that service is set, and clears
 * the transfer-fee cashier data on company-paid orders. Finally it adds a track to each order in
 * the details and logs the change of status.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using static Lada.Framework.Data.Enums.OrderFinEnum;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
    {
        public async Task RejectSlipAsync(
            RejectCustomerReconciliationSlipModel model,
            CurrentUser currentUser)
        {

            // Details must be included because their order ids drive every later step.
            var slip = await _slipRepository
                .Query()
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == model.Id);

            if (slip == null)
            {
                throw new Exception("Phiếu không tồn tại");
            }

            // Rejecting twice or rejecting a confirmed slip is refused before anything is changed.
            if (slip.Status == CustomerReconciliationSlipStatus.Confirmed ||
                slip.Status == CustomerReconciliationSlipStatus.Rejected)
            {
                throw new Exception("Không thể từ chối phiếu ở trạng thái này");
            }

            // Kept before the status is overwritten so the log can record the from and to
            // statuses.
            var prevStatus = slip.Status;

            slip.Status = CustomerReconciliationSlipStatus.Rejected;
            slip.InternalNote = model.Reason;

            await _slipRepository.UpdateAsync(slip);

            // Debt release is skipped when no franchise debt service is set.
            if (_franchiseDebts != null)
            {
                await _franchiseDebts.ReleaseSlipAsync(slip.Id);
            }

            var orderIds = slip.Details
                .Select(d => d.OrderId)
                .ToList();

            // With no details the id list is empty, so no orders are loaded or reset.
            var orders = await _orderRepository
                .Query()
                .Include(o => o.OrderFin)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            foreach (var order in orders)
            {
                // The null-conditional skips orders without an OrderFin, and only company-paid
                // fees are reset.
                if (order.OrderFin?.PayFeeType == PayFeeType.ByCompany)
                {
                    order.OrderFin.TransferFeeCashierId = 0;
                    order.OrderFin.TransferFeeCashierUsername = "";
                    order.OrderFin.TransferFeeStage = OrderFeeStage.None;

                    await _orderFinRepository.UpdateAsync(order.OrderFin);
                }
            }

            await CreateOrderTracksAsync(
                orderIds,
                slip.Code,
                $"Phiếu đối soát {slip.Code} bị từ chối bởi {currentUser.UserName}. Lý do: {model.Reason}",
                TrackActionType.RejectedSettlementSlip,
                currentUser
            );

            // Logged last, after the slip and orders have been saved.
            await LogAction(
                model.Id,
                currentUser,
                CustomerReconciliationActionType.Rejected,
                "Từ chối: " + model.Reason,
                prevStatus.ToString(),
                slip.Status.ToString()
            );

        }
    }
}
