/*
 * Applies the money side of a customer reconciliation slip to its orders, writes order history,
 * logs slip actions and turns stored proof-image paths into URLs.
 * UpdateOrdersForReceivableSlipAsync loads the slip's orders with their finance record and
 * branches on the pay fee type. A transfer fee is marked as received by the current cashier and
 * its financial time tracking is updated. A collection fee has its COD stage moved to transferred.
 * Both branches write one history track per order, while CreateOrderTracksAsync writes the same
 * message for many orders in one batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance;

public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
{
    /// <summary>
    /// Cập nhật tài chính các đơn trong phiếu: ghi nhận thu ngân nếu là thu cước,
    /// chuyển trạng thái COD nếu là thu hộ, và ghi lịch sử đơn hàng.
    /// </summary>
    private async Task UpdateOrdersForReceivableSlipAsync(CustomerReconciliationSlip slip, CurrentUser currentUser)
    {
        // Ids come from the slip details, so the details must already be loaded. Ids with no
        // matching order are simply not processed.
        var orderIds = slip.Details.Select(d => d.OrderId).ToList();
        var orders = await _orderRepository.Query().Include(o => o.OrderFin).Where(o => orderIds.Contains(o.Id)).ToListAsync();

        foreach (var order in orders)
        {
            // Orders without a finance record, or with any other pay fee type, are left unchanged
            // and get no track.
            if (order.OrderFin != null)
            {
                if (order.OrderFin.PayFeeType == OrderFinEnum.PayFeeType.TransferFee)
                {
                    order.OrderFin.TransferFeeCashierId = currentUser.UserId;
                    order.OrderFin.TransferFeeCashierUsername = currentUser.UserName;
                    order.OrderFin.TransferFeeStage = OrderFinEnum.OrderFeeStage.CashierReceived;
                    await _orderFinRepository.UpdateAsync(order.OrderFin);

                    // The same timestamp source is used for the fee stage so financial timing
                    // matches the cashier-received stage set above.
                    var timeTrack = await _orderTimeTrackService.UpdateFinancialTimesAsync(
                        order.Id,
                        transferFeeStage: OrderFinEnum.OrderFeeStage.CashierReceived,
                        updatedBy: currentUser.UserId,
                        updatedByUserName: currentUser.UserName,
                        currentTime: DateTimeOffset.Now);
                    // A failed time-track result throws, which stops the loop, so later orders in
                    // the slip are not updated by this call.
                    if (timeTrack.Result != Lada.Framework.DTO.Result.Success) throw new Exception(timeTrack.Message);

                    await _orderTrackService.CreateAsync(new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"Đã nhận tiền từ phiếu đối soát {slip.Code}",
                        TrackActionType = TrackActionType.JobResultNotification,
                        OrderTrackType = OrderTrackType.NormalTask,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        PhoneContact = ""
                    });
                }
                else if (order.OrderFin.PayFeeType == OrderFinEnum.PayFeeType.CollectionFee)
                {
                    // The collection branch only changes the COD stage; it records no cashier and
                    // updates no financial times.
                    order.OrderFin.CodStage = OrderFinEnum.OrderCodStage.Transferred;
                    await _orderFinRepository.UpdateAsync(order.OrderFin);

                    await _orderTrackService.CreateAsync(new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"Đã chuyển tiền đối soát {slip.Code} cho khách hàng",
                        TrackActionType = TrackActionType.JobResultNotification,
                        OrderTrackType = OrderTrackType.NormalTask,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        PhoneContact = ""
                    });
                }
            }
        }
    }
    private async Task CreateOrderTracksAsync(List<int> orderIds, string slipCode, string message, TrackActionType actionType, CurrentUser currentUser)
    {
        // A null or empty list returns before any database query.
        if (orderIds == null || !orderIds.Any()) return;

        // Only Id and Code are projected, since a track needs nothing else from the order.
        var orders = await _orderRepository.Query()
            .Where(o => orderIds.Contains(o.Id))
            .Select(o => new { o.Id, o.Code })
            .ToListAsync();

        var trackModels = orders.Select(order => new OrderTrackModel
        {
            OrderId = order.Id,
            OrderCode = order.Code,
            Name = message,
            TrackActionType = actionType,
            OrderTrackType = OrderTrackType.NormalTask,
            CreatedBy = currentUser.UserId,
            CreatedByUserName = currentUser.UserName,
            PhoneContact = ""
        }).ToList();

        if (trackModels.Any())
        {
            // All tracks are sent in one batch call rather than one call per order.
            await _orderTrackService.CreateAsync(trackModels);
        }
    }

    private async Task LogAction(int slipId, CurrentUser actor, CustomerReconciliationActionType action, string note, string oldStatus = "", string newStatus = "")
    {
        var log = new CustomerReconciliationLog
        {
            CustomerReconciliationSlipId = slipId,
            ActorId = actor.UserId,
            ActorUsername = actor.UserName,
            ActionType = action,
            Note = note,
            OldStatus = Enum.TryParse<CustomerReconciliationSlipStatus>(oldStatus, out var oldValue) ? oldValue : null,
            NewStatus = Enum.TryParse<CustomerReconciliationSlipStatus>(newStatus, out var newValue) ? newValue : null,
            CreatedBy = actor.UserId,
            CreatedByUserName = actor.UserName,
            CreatedTime = DateTimeOffset.Now
        };
        await _logRepository.InsertAsync(log);
    }

    private async Task<string> ResolveProofImageUrlsAsync(string? proofImageUrl)
    {
        if (string.IsNullOrEmpty(proofImageUrl)) return "";
        // For example, "a.jpg;;b.png" gives two paths, because the empty entry between the
        // separators is dropped.
        var systemPaths = proofImageUrl.Split(';', StringSplitOptions.RemoveEmptyEntries);
        var urls = new List<string>();
        foreach (var systemPath in systemPaths)
        {
            var url = await _unifiedMediaService.GetUrlBySystemPathAsync(systemPath.Trim());
            // Paths that resolve to no URL are skipped, so the joined result can hold fewer
            // entries than the input. Their positions then no longer line up with the stored
            // paths.
            if (!string.IsNullOrEmpty(url)) urls.Add(url!);
        }
        return string.Join(";", urls);
    }
}
