/*
 * Validates and applies staff assignments to sets of orders: pickup assignment and its reversal,
 * delivery assignment, and transit hand-off, plus a pass-through for address geocoding. Each
 * assign method loads the requested orders with their OrderOps row and loads the assignee user. It
 * then checks every order against a fixed status pair and stops on the first order that fails, so
 * nothing is saved unless all orders pass. The pickup methods change orders in place and save them
 * in one UpdateAsync call. Delivery and transit defer each order's changes in an AssignItem
 * closure and hand the list to SaveAssignBatchAsync, which applies, saves and tracks them in
 * chunks of 100.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Business
{
    public partial class DeployService : IDeployService
    {
        /// <summary>
        /// Forwards the address ids and the updater identity to BackfillAddressCoordsAsync and
        /// returns its list unchanged; no checks are made here.
        /// </summary>
        public async Task<List<AddressCoordItem>> GeocodeOrderAddresses(List<int> addressIds, int updatedBy, string updatedByUserName)
        {
            return await BackfillAddressCoordsAsync(addressIds, updatedBy, updatedByUserName);
        }

        /// <summary>
        /// Assigns a user to pick up the given orders. On the first problem it returns an
        /// AssignResult with Result.Error and a message; on success no message is set and
        /// UpdateSucceeded is not touched here.
        /// </summary>
        public async Task<AssignResult> AssignPickup(AssignModel model)
        {
            var result = new AssignResult();

            // Ids in model.OrderIds that match no order are dropped by this Contains filter
            // without any error; OrderFin is included because the app-payment check below reads
            // it.
            var orders = await _orderRepository.Query()
                                        .Include(o => o.OrderOps)
                                        .Include(o => o.OrderFin)
                                        .Where(o => model.OrderIds.Contains(o.Id))
                                        .ToListAsync();

            // The user is loaded before the empty-orders check, so both lookups run even when no
            // order matched.
            var user = await _userService.GetByIdAsync(model.UserId);

            var tracks = new List<OrderTrackModel>();

            // One timestamp is taken up front so every order and its OrderOps row changed in this
            // call get the same UpdatedTime.
            var currentTime = DateTimeHelper.CurrentTime();

            // An empty match returns an error before the user is validated or anything is changed.
            if (orders == null || orders.Count == 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy đơn hàng nào";
                return result;
            }

            // A missing or locked assignee rejects the whole request, whatever the orders' state.
            if (user == null || user.IsLocked)
            {
                result.Result = Result.Error;
                result.Message = "Người dùng không hợp lệ hoặc bị khóa";
                return result;
            }

            // id của đại lý hiện tại
            var agencyId = await _userService.GetAgencyIdByIdAsync(model.UserId);

            // map dữ liệu
            foreach (var order in orders)
            {
                // An order without a saved OrderOps row (null, or Id 0 or below) aborts the whole
                // call; orders already changed earlier in this loop are not saved, because
                // UpdateAsync is never reached.
                if (order.OrderOps == null || order.OrderOps.Id <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Đơn hàng có mã " + order.Code + " bị lỗi, không tìm thấy thông tin triển khai";
                    return result;
                }

                // Orders still waiting for the customer to pay in the app are rejected outright,
                // and this check runs before the status rule.
                if (OrderPaymentRules.IsAwaitingAppPayment(order.OrderFin))
                {
                    result.Result = Result.Error;
                    result.Message = "Đơn hàng có mã " + order.Code + " đang chờ khách thanh toán cước trên app, chưa triển khai được.";
                    return result;
                }

                // Only orders whose operational status is Created or DispatchLate and whose
                // physical status is Created or PickupCancel are accepted; for example,
                // DispatchLate with PickupCancel passes and is reassigned, while any other pair
                // falls through to the error below.
                if ((order.OrderOps.Status == OrderStatus.Created || order.OrderOps.Status == OrderStatus.DispatchLate) &&
                    (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.Created || order.OrderOps.PhysicalStatus == OrderPhysicalStatus.PickupCancel))
                {
                    order.OrderOps.PhysicalStatus = OrderPhysicalStatus.PickupCancel;

                    // The order takes the assignee's agency, fetched once before the loop, so all
                    // orders in the call share it.
                    order.OrderOps.AgencyId = agencyId;
                    order.OrderOps.PicId = user.Id;
                    order.OrderOps.PicUserName = user.UserName;

                    // The LastPic fields mirror PicId and PicUserName here; UnAssignPickup clears
                    // only the Pic fields, so LastPic still holds the latest assignee after an
                    // unassignment.
                    order.OrderOps.LastPicId = user.Id;
                    order.OrderOps.LastPicUserName = user.UserName;

                    order.OrderOps.UpdatedBy = model.UpdatedBy;
                    order.OrderOps.UpdatedByUserName = model.UpdatedByUserName;
                    order.UpdatedBy = model.UpdatedBy;
                    order.UpdatedByUserName = model.UpdatedByUserName;
                    order.UpdatedTime = currentTime;
                    order.OrderOps.UpdatedTime = currentTime;

                    // One track per accepted order records who assigned whom; it is only queued
                    // here and written after the orders are saved.
                    var track = new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"{model.UpdatedByUserName} gán lấy hàng cho {user.UserName}.",
                        OrderTrackType = OrderTrackType.OrderOps,
                        TrackActionType = TrackActionType.OrderPicBeAssignedForPickup,
                        PicId = user.Id,
                        PicUserName = user.UserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        ActionSource = ActionSource.User,
                        PhoneContact = user.PhoneNumber
                    };

                    tracks.Add(track);

                    continue;
                }

                // This point is reached only when the status pair did not match; the message
                // carries both current enum descriptions, and the return means one bad order
                // blocks the rest.
                result.Result = Result.Error;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, trạng thái không hợp lệ, trạng thái hiện tại là {EnumHelper.GetDescription(order.OrderOps.Status)} và {EnumHelper.GetDescription(order.OrderOps.PhysicalStatus)}";
                return result;
            }

            try
            {
                // All orders go out in one UpdateAsync call, and the catch rethrows, so a save
                // failure reaches the caller as an exception rather than as an error result.
                var updated = await _orderRepository.UpdateAsync(orders);
                // Tracks are created only when the update reports more than zero rows, so a zero
                // count leaves no history entries.
                if (updated > 0)
                {
                    await _orderTrackService.CreateAsync(tracks);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Reverses a pickup assignment using the same status precondition as AssignPickup, but
        /// without the app-payment check.
        /// </summary>
        public async Task<AssignResult> UnAssignPickup(AssignModel model)
        {
            var result = new AssignResult();

            // Only OrderOps is included, since this path never reads OrderFin.
            var orders = await _orderRepository.Query()
                                         .Include(o => o.OrderOps)
                                         .Where(o => model.OrderIds.Contains(o.Id))
                                         .ToListAsync();

            var user = await _userService.GetByIdAsync(model.UserId);

            var tracks = new List<OrderTrackModel>();

            var currentTime = DateTimeHelper.CurrentTime();

            if (orders == null || orders.Count == 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy đơn hàng nào";
                return result;
            }

            if (user == null || user.IsLocked)
            {
                result.Result = Result.Error;
                result.Message = "Người dùng không hợp lệ hoặc bị khóa";
                return result;
            }

            // map dữ liệu
            foreach (var order in orders)
            {
                if (order.OrderOps == null || order.OrderOps.Id <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Đơn hàng có mã " + order.Code + " bị lỗi, không tìm thấy thông tin triển khai";
                    return result;
                }

                // The accepted status pair matches AssignPickup's; PicId is not checked, so an
                // order passes whether or not it currently has an assignee.
                if ((order.OrderOps.Status == OrderStatus.Created || order.OrderOps.Status == OrderStatus.DispatchLate) &&
                    (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.Created || order.OrderOps.PhysicalStatus == OrderPhysicalStatus.PickupCancel))
                {
                    // The physical status returns to Created, and PicId 0 with an empty name marks
                    // no current assignee; AgencyId and the LastPic fields keep their values.
                    order.OrderOps.PhysicalStatus = OrderPhysicalStatus.Created;
                    order.OrderOps.PicId = 0;
                    order.OrderOps.PicUserName = string.Empty;

                    order.OrderOps.UpdatedBy = model.UpdatedBy;
                    order.OrderOps.UpdatedByUserName = model.UpdatedByUserName;
                    order.UpdatedBy = model.UpdatedBy;
                    order.UpdatedByUserName = model.UpdatedByUserName;
                    order.UpdatedTime = currentTime;
                    order.OrderOps.UpdatedTime = currentTime;

                    // The track names the user passed in model.UserId as the one whose pickup was
                    // removed, not the PicId read from the order.
                    var track = new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"{model.UpdatedByUserName} bỏ gán lấy hàng của {user.UserName}.",
                        OrderTrackType = OrderTrackType.OrderOps,
                        TrackActionType = TrackActionType.AssignsOrderUserPackOrder,
                        PicId = user.Id,
                        PicUserName = user.UserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        ActionSource = ActionSource.User,
                        PhoneContact = user.PhoneNumber
                    };

                    tracks.Add(track);

                    continue;
                }

                result.Result = Result.Error;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, trạng thái không hợp lệ, trạng thái hiện tại là {EnumHelper.GetDescription(order.OrderOps.Status)} và {EnumHelper.GetDescription(order.OrderOps.PhysicalStatus)}";
                return result;
            }

            try
            {
                var updated = await _orderRepository.UpdateAsync(orders);
                if (updated > 0)
                {
                    await _orderTrackService.CreateAsync(tracks);
                }
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Assigns a user to deliver orders received at the exchange. Validation follows the pickup
        /// methods, but the changes are deferred and saved in batches through SaveAssignBatchAsync.
        /// </summary>
        public async Task<AssignResult> AssignDelivery(AssignModel model)
        {
            var result = new AssignResult();

            // Truy vấn đơn hàng kèm OrderOps để kiểm tra trạng thái
            var orders = await _orderRepository.Query()
                .Include(o => o.OrderOps)
                .Where(o => model.OrderIds.Contains(o.Id))
                .ToListAsync();

            var user = await _userService.GetByIdAsync(model.UserId);

            var currentTime = DateTimeHelper.CurrentTime();

            if (orders == null || orders.Count == 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy đơn hàng nào";
                return result;
            }

            if (user == null || user.IsLocked)
            {
                result.Result = Result.Error;
                result.Message = "Người dùng không hợp lệ hoặc bị khóa";
                return result;
            }

            // This agency is written to each order's OrderOps and is also passed to
            // SaveAssignBatchAsync as the agency stamped on every track.
            var agencyId = await _userService.GetAgencyIdByIdAsync(model.UserId);
            var assignItems = new List<AssignItem>();

            // map dữ liệu
            foreach (var order in orders)
            {
                if (order.OrderOps == null || order.OrderOps.Id <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Đơn hàng có mã " + order.Code + " bị lỗi, không tìm thấy thông tin triển khai";
                    return result;
                }

                // Accepted pairs are ReceivedExchange or ReceivedExchangeSlow with
                // OfficeInternalOut or DeliveryNotAssigned; the latter covers orders that
                // AssignTransit has already moved out.
                if ((order.OrderOps.Status == OrderStatus.ReceivedExchange || order.OrderOps.Status == OrderStatus.ReceivedExchangeSlow) &&
                    (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.OfficeInternalOut || order.OrderOps.PhysicalStatus == OrderPhysicalStatus.DeliveryNotAssigned))
                {
                    // The lambda below captures this local, so each AssignItem changes its own
                    // order.
                    var currentOrder = order;
                    var track = new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"{model.UpdatedByUserName} gán giao hàng cho {user.UserName}.",
                        OrderTrackType = OrderTrackType.OrderOps,
                        TrackActionType = TrackActionType.OrderPicBeAssignedForDelivery,
                        PicId = user.Id,
                        PicUserName = user.UserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        ActionSource = ActionSource.User,
                        PhoneContact = user.PhoneNumber
                    };

                    // The field updates are wrapped in a lambda instead of applied now, so if a
                    // later order fails validation and the method returns, no order in memory has
                    // been altered; ApplyChanges runs just before its batch is saved.
                    assignItems.Add(new AssignItem(currentOrder, track, () =>
                    {
                        currentOrder.OrderOps.PhysicalStatus = OrderPhysicalStatus.DeliveryAssigned;
                        currentOrder.OrderOps.AgencyId = agencyId;
                        currentOrder.OrderOps.PicId = user.Id;
                        currentOrder.OrderOps.PicUserName = user.UserName;
                        currentOrder.OrderOps.LastPicId = user.Id;
                        currentOrder.OrderOps.LastPicUserName = user.UserName;
                        currentOrder.OrderOps.UpdatedBy = model.UpdatedBy;
                        currentOrder.OrderOps.UpdatedByUserName = model.UpdatedByUserName;
                        currentOrder.UpdatedBy = model.UpdatedBy;
                        currentOrder.UpdatedByUserName = model.UpdatedByUserName;
                        currentOrder.UpdatedTime = currentTime;
                        currentOrder.OrderOps.UpdatedTime = currentTime;
                    }));

                    continue;
                }

                // As in the pickup methods, the first failing order ends the call before any batch
                // is saved.
                result.Result = Result.Error;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, trạng thái không hợp lệ, trạng thái hiện tại là {EnumHelper.GetDescription(order.OrderOps.Status)} và {EnumHelper.GetDescription(order.OrderOps.PhysicalStatus)}";
                return result;
            }

            // Save errors are caught inside SaveAssignBatchAsync and written into result rather
            // than thrown, so the caller must check Result even after validation passed.
            await SaveAssignBatchAsync(result, assignItems, model, agencyId, transit: false);

            return result;
        }

        // Lưu track + update order cho từng lô chia nhỏ. Lô đầu tiên thât lại error -> dừng luôn.
        // lô thứ 2 trở đi lỗi thì chỉ lỗi lô đó
        private async Task SaveAssignBatchAsync(AssignResult result, List<AssignItem> items, AssignModel model, int deliveryAgencyId, bool transit)
        {
            // Items are saved in chunks of this size; for 250 items the loop starts at i = 0, 100
            // and 200, giving batches of 100, 100 and 50.
            var batchSize = 100; // có thể thay thành 200, 300 ...

            for (var i = 0; i < items.Count; i += batchSize)
            {
                // The slice is copied into its own list so it can be enumerated twice below, once
                // for orders and once for tracks.
                var batch = items.Skip(i).Take(batchSize).ToList();
                // Only the slice starting at index 0 counts as first, and its failure is the only
                // one that stops the remaining batches.
                var isFirstBatch = i == 0;

                try
                {
                    // ApplyChanges runs only when an item's batch is reached, so orders in later
                    // batches stay unchanged in memory if an earlier batch ends the method.
                    foreach (var item in batch)
                    {
                        // The track's agency comes from the deliveryAgencyId argument, not from
                        // the order; 0 (no agency) stores none. Transit mode also marks the track as OrderIn.
                        item.Track.AgencyId = deliveryAgencyId > 0 ? deliveryAgencyId : null;
                        item.Track.TransitStatus = transit ? TransitStatus.OrderIn : TransitStatus.None;
                        item.ApplyChanges();
                    }

                    // The orders of a batch are saved together, and that batch's tracks are
                    // written only when at least one row was updated.
                    var updated = await _orderRepository.UpdateAsync(batch.Select(a => a.Order));
                    if (updated > 0)
                    {
                        await _orderTrackService.CreateAsync(batch.Select(a => a.Track).ToList());
                    }

                    // Counts accumulate across batches; with three batches where the second fails,
                    // UpdateSucceeded holds the rows reported by the first and third.
                    result.UpdateSucceeded += updated;
                }
                catch (Exception ex)
                {
                    // A failure in the first batch records an error and returns, so no later batch
                    // is attempted.
                    if (isFirstBatch)
                    {
                        result.Result = Result.Error;
                        result.Message = $"Lỗi khi lưu lô {(transit ? "trung chuyển" : "giao hàng")} đầu tiên: {ex.Message}";
                        return;
                    }


                    // A failure in a later batch records an error and moves on. Each such failure
                    // overwrites Message, so only the last one remains, and the batch number is i
                    // / batchSize + 1, for example 2 when i is 100.
                    result.Result = Result.Error;
                    result.Message = $"Lỗi khi lưu lô {(transit ? "trung chuyển" : "giao hàng")} thứ {i / batchSize + 1}: {ex.Message}";
                    continue;
                }
            }
        }

        /// <summary>
        /// Hands orders at the exchange to a user for onward movement, moving them to
        /// DeliveryNotAssigned, with tracks saved in transit mode.
        /// </summary>
        public async Task<AssignResult> AssignTransit(AssignModel model)
        {
            var result = new AssignResult();

            // Truy vấn đơn hàng kèm OrderOps để kiểm tra trạng thái
            var orders = await _orderRepository.Query()
                .Include(o => o.OrderOps)
                .Where(o => model.OrderIds.Contains(o.Id))
                .ToListAsync();

            var user = await _userService.GetByIdAsync(model.UserId);

            var currentTime = DateTimeHelper.CurrentTime();

            if (orders == null || orders.Count == 0)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy đơn hàng nào";
                return result;
            }

            if (user == null || user.IsLocked)
            {
                result.Result = Result.Error;
                result.Message = "Người dùng không hợp lệ hoặc bị khóa";
                return result;
            }

            // đại lý admin
            var agencyId = await _userService.GetAgencyIdByIdAsync(model.UpdatedBy);

            // đại lý giao hàng
            var fromAgencyId = await _userService.GetAgencyIdByIdAsync(model.UserId);
            // Two agencies are in play: agencyId, looked up from model.UpdatedBy, goes onto each
            // order's OrderOps, while fromAgencyId, from model.UserId, is what
            // SaveAssignBatchAsync stamps on the tracks.
            var assignItems = new List<AssignItem>();

            // map dữ liệu
            foreach (var order in orders)
            {
                if (order.OrderOps == null || order.OrderOps.Id <= 0)
                {
                    result.Result = Result.Error;
                    result.Message = "Đơn hàng có mã " + order.Code + " bị lỗi, không tìm thấy thông tin triển khai";
                    return result;
                }

                // The accepted pairs differ from AssignDelivery's only in the physical status:
                // HoldingIn is accepted here instead of DeliveryNotAssigned.
                if ((order.OrderOps.Status == OrderStatus.ReceivedExchange || order.OrderOps.Status == OrderStatus.ReceivedExchangeSlow) &&
                    (order.OrderOps.PhysicalStatus == OrderPhysicalStatus.OfficeInternalOut || order.OrderOps.PhysicalStatus == OrderPhysicalStatus.HoldingIn))
                {
                    var currentOrder = order;
                    var track = new OrderTrackModel
                    {
                        OrderId = order.Id,
                        OrderCode = order.Code,
                        Name = $"{model.UpdatedByUserName} xuất hàng cho {user.UserName}.",
                        OrderTrackType = OrderTrackType.OrderOps,
                        TrackActionType = TrackActionType.OutForDelivery,
                        PicId = user.Id,
                        PicUserName = user.UserName,
                        UpdatedBy = model.UpdatedBy,
                        UpdatedByUserName = model.UpdatedByUserName,
                        ActionSource = ActionSource.User,
                        PhoneContact = user.PhoneNumber
                    };

                    // As in AssignDelivery, the field changes are deferred, so a later invalid
                    // order returns with every order still unchanged.
                    assignItems.Add(new AssignItem(currentOrder, track, () =>
                    {
                        // DeliveryNotAssigned is one of the physical states AssignDelivery
                        // accepts, so an order moved here can then be assigned for delivery.
                        currentOrder.OrderOps.PhysicalStatus = OrderPhysicalStatus.DeliveryNotAssigned;
                        currentOrder.OrderOps.AgencyId = agencyId;
                        currentOrder.OrderOps.PicId = user.Id;
                        currentOrder.OrderOps.PicUserName = user.UserName;
                        currentOrder.OrderOps.LastPicId = user.Id;
                        currentOrder.OrderOps.LastPicUserName = user.UserName;
                        currentOrder.OrderOps.UpdatedBy = model.UpdatedBy;
                        currentOrder.OrderOps.UpdatedByUserName = model.UpdatedByUserName;
                        currentOrder.UpdatedBy = model.UpdatedBy;
                        currentOrder.UpdatedByUserName = model.UpdatedByUserName;
                        currentOrder.UpdatedTime = currentTime;
                        currentOrder.OrderOps.UpdatedTime = currentTime;
                    }));

                    continue;
                }

                result.Result = Result.Error;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, trạng thái không hợp lệ, trạng thái hiện tại là {EnumHelper.GetDescription(order.OrderOps.Status)} và {EnumHelper.GetDescription(order.OrderOps.PhysicalStatus)}";
                return result;
            }

            // Batch failures are reported in result with the transit wording, and the method still
            // returns normally.
            await SaveAssignBatchAsync(result, assignItems, model, fromAgencyId, transit: true);

            return result;
        }
    }
}
