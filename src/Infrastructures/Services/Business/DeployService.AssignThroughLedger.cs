/*
 * Assigns a batch of orders to a delivery agency by applying each AssignItem and saving its order
 * and track. It first refuses a handoff when the operator's agency and the target are different
 * franchise agencies. If the target is not in the wallet-enabled set, every item is applied and
 * saved in bulk. Otherwise each order runs in its own transaction with a ledger scope, and the
 * ledger's outbound check decides whether that order commits or rolls back. Per-order outcomes go
 * into result.Orders, and any shortfall turns the whole result into an error with a summary.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        private async Task ApplyAssignItemsAsync(AssignModel model, int deliveryAgencyId, bool transit, List<AssignItem> items, AssignResult result)
        {
            // A franchise may not hand orders to another franchise.
            if (deliveryAgencyId > 0)
            {
                // The operator's agency comes from model.UpdatedBy; an agency id of 0 or less
                // skips the franchise check entirely.
                var ownAgencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);
                if (ownAgencyId > 0
                    && ownAgencyId != deliveryAgencyId
                    && await _franchiseLedger.IsFranchiseAgencyAsync(ownAgencyId)
                    && await _franchiseLedger.IsFranchiseAgencyAsync(deliveryAgencyId))
                {
                    result.Result = Lada.Framework.DTO.Result.Error;
                    result.Message = "Bưu cục chỉ gán được lái xe của chính mình hoặc lái xe LADA.";
                    return;
                }
            }

            // A transit to a non-franchise agency never touches a wallet.
            var skipWallet = transit
                && deliveryAgencyId > 0
                && !await _franchiseLedger.IsFranchiseAgencyAsync(deliveryAgencyId);

            // A target id of 0 or less, or a skipped wallet, yields an empty set, so the branch
            // below always takes the bulk path for those cases.
            var walletAgencyIds = deliveryAgencyId > 0 && !skipWallet
                ? await _franchiseLedger.LoadWalletEnabledAgencyIdsAsync()
                : new HashSet<int>();

            if (!walletAgencyIds.Contains(deliveryAgencyId))
            {
                // Bulk path: items are all applied before one update call, and nothing is added to
                // result.Orders.
                foreach (var item in items)
                {
                    item.Apply();
                }
                var updated = await _orderRepository.UpdateAsync(items.Select(i => i.Order).ToList());
                if (updated > 0)
                {
                    // Tracks are written only when the update reports at least one changed row.
                    await _orderTrackService.CreateAsync(items.Select(i => i.Track).ToList());
                }
                return;
            }

            // This agency id is passed into each outbound request below.
            var operatorAgencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);

            // Wallet-enabled target: one transaction per order, drawn through the ledger.
            for (var index = 0; index < items.Count; index++)
            {
                var item = items[index];
                var orderResult = new AssignOrderResult
                {
                    OrderId = item.Order.Id,
                    OrderCode = item.Order.Code
                };
                // The entry is added before any work, so it stays in the result even if this order
                // later fails.
                result.Orders.Add(orderResult);
                // Records whether item.Apply has run, which the catch uses to decide whether the
                // batch can continue.
                var applied = false;

                // Both are disposed at the end of each loop pass, so every order gets a fresh
                // transaction and ledger scope.
                await using var transaction = _orderRepository.BeginTransaction();
                await using var ledger = new FranchiseLedgerScope(transaction);
                try
                {
                    FranchiseOutboundCheck check;
                    // An order already held by the target agency needs no ledger draw and passes
                    // directly.
                    if (item.Order.OrderOps.AgencyId == deliveryAgencyId)
                    {
                        applied = true;
                        item.Apply();
                        await _orderRepository.UpdateAsync(item.Order);
                        await _orderTrackService.CreateAsync(item.Track);
                        check = FranchiseOutboundCheck.Pass(item.Order.Id);
                    }
                    else
                    {
                        // The apply-and-save callback runs inside the ledger call, so applied
                        // becomes true only if the ledger invokes it.
                        check = await _franchiseLedger.OutboundToAgencyAsync(
                            new FranchiseOutboundRequest(item.Order.Id, deliveryAgencyId, model.UpdatedBy, model.UpdatedByUserName, operatorAgencyId),
                            ledger,
                            async () =>
                            {
                                applied = true;
                                item.Apply();
                                await _orderRepository.UpdateAsync(item.Order);
                                await _orderTrackService.CreateAsync(item.Track);
                            });
                    }

                    orderResult.Ok = check.Ok;
                    orderResult.WouldBlock = check.WouldBlock;
                    orderResult.Required = check.Required;
                    orderResult.Available = check.Available;
                    orderResult.Missing = check.Missing;
                    orderResult.Reason = check.Reason;

                    // Rollback undoes this order's update and track written in the same
                    // transaction.
                    if (check.Ok)
                    {
                        await transaction.CommitAsync();
                    }
                    else
                    {
                        await transaction.RollbackAsync();
                    }
                }
                catch (Exception ex)
                {
                    // If the exception came before Apply ran, the loop moves on to the next order.
                    await transaction.RollbackAsync();
                    orderResult.Ok = false;
                    orderResult.Reason = "Lỗi kỹ thuật khi kiểm ví bưu cục phát — gán lại sau ít giây. " + ex.Message;
                    if (applied)
                    {
                        // The order was already changed in memory: stop the batch here.
                        foreach (var rest in items.Skip(index + 1))
                        {
                            result.Orders.Add(new AssignOrderResult
                            {
                                OrderId = rest.Order.Id,
                                OrderCode = rest.Order.Code,
                                Ok = false,
                                Reason = "Chưa xử lý — lô dừng vì lỗi kỹ thuật ở đơn trước, gán lại."
                            });
                        }
                        break;
                    }
                }
            }

            // Example: 5 items with 3 Ok entries gives "Đã gán 3/5 đơn" followed by each failed
            // code and reason.
            var assignedCount = result.Orders.Count(o => o.Ok);
            if (assignedCount < items.Count)
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Đã gán {assignedCount}/{items.Count} đơn. Chưa gán: " +
                                 string.Join("; ", result.Orders.Where(o => !o.Ok).Select(o => $"{o.OrderCode} — {o.Reason}"));
            }
        }
    }
}
