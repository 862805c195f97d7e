/*
 * Suggests deploy locations, bulk-assigns orders to a staff member and moves orders into the
 * return-to-sender flow. Assign checks each order against the per-type rules from
 * DeployConfigFactory before anything changes. It then hands deferred update actions and track
 * models to SaveAssignBatchAsync. SetOrderReturn changes the tracked Order and OrderOps entities
 * in memory first. Inside one transaction it locks fees, updates the orders, inserts cloned
 * addresses and creates tracks. Franchise ledger events are posted only after that transaction
 * commits. Reads go through Dapper on _dbConnection and writes through the EF repositories.
 */
using System.Data;
using System.Text.Json;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Dapper;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Business.Deploy;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Business;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Business;

/// <summary>
/// Triển khai service cho nghiệp vụ Deploy (Implementation of Deploy business service)
/// </summary>
public partial class DeployService : IDeployService
{
    /// <summary>
    /// Lấy danh sách vị trí gợi ý cho triển khai dựa trên cấu hình deployType
    /// (gọi SP `Deploy_GetLocation`)
    /// </summary>
    public async Task<List<DeployLocationItem>> GetDeployLocations(
        DeployType deployType,
        int agencyId)
    {
        // The config for this deployType supplies the allowed statuses and physical statuses and
        // the address display type sent to the procedure.
        var config = DeployConfigFactory.Get(deployType);
        var locations = new List<DeployLocationItem>();
        var spName = "Deploy_GetLocation";

        try
        {
            // The enum lists are sent as comma-separated integer strings, e.g. ValidStatuses {2,
            // 5} becomes "2,5", so the stored procedure gets one scalar parameter per list.
            var validStatusesStr = string.Join(",", config.ValidStatuses.Select(e => ((int)e).ToString()));
            var validPhysicalStatusesStr = string.Join(",", config.ValidPhysicalStatuses.Select(e => ((int)e).ToString()));

            // Parameter names must match the Deploy_GetLocation procedure's parameters, because
            // Dapper binds the anonymous object's properties by name.
            var result = await _dbConnection.QueryAsync<DeployLocationItem>(
                spName,
                new
                {
                    ValidStatuses = validStatusesStr,
                    ValidPhysicalStatuses = validPhysicalStatusesStr,
                    DisplayAddressType = (int)config.DisplayAddressType,
                    AgencyId = agencyId,
                    DeployType = (int)deployType
                },
                commandType: CommandType.StoredProcedure);

            // Any exception skips this assignment, so the caller then gets the empty list created
            // above.
            locations = result.ToList();
        }
        catch (Exception)
        {
        }

        return locations;
    }

    /// <summary>
    /// Thực hiện phân/lên lịch triển khai hàng loạt cho một nhân viên
    /// (switch DeployType quyết định physicalStatus mục tiêu và bưu cục ghi nhận)
    /// </summary>
    public async Task<AssignResult> Assign(DeployType deployType, AssignModel model)
    {
        // The same config drives both the per-order status check and the target physical status
        // written by each deferred update.
        var config = DeployConfigFactory.Get(deployType);
        var result = new AssignResult();

        // 1. Lấy danh sách order kèm OrderOps
        var orders = await _orderRepository.Query()
            .Include(o => o.OrderOps)
            .Where(o => model.OrderIds.Contains(o.Id))
            .ToListAsync();

        // Lấy OrderFin của các đơn (nếu có) để kiểm tra chặn "đang chờ khách thanh toán cước trên App"
        var finList = await _orderRepository.Query()
            .AsNoTracking()
            .Where(o => model.OrderIds.Contains(o.Id) && o.OrderFin != null)
            .Select(o => o.OrderFin!)
            .ToListAsync();
        // This dictionary is keyed by the OrderFin Id and is looked up below by order.Id; orders
        // without an OrderFin have no entry and are checked with null.
        var fins = finList.ToDictionary(f => f.Id);

        // 2. Lấy thông tin user được assign
        var user = await _userService.GetByIdAsync(model.UserId);

        // One timestamp is captured for the whole batch, so every assigned order and its OrderOps
        // get the same UpdatedTime.
        var currentTime = DateTimeHelper.CurrentTime();

        // 3. Validate
        if (orders == null || orders.Count == 0)
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy đơn hàng nào";
            return result;
        }

        if (user == null || user.IsLocked)
        {
            result.Result = Result.Failure;
            result.Message = "Người dùng không hợp lệ hoặc bị khóa";
            return result;
        }

        // AgencyId ghi vào OrderOps.AgencyId: AssignRunner lấy theo người thao tác, còn lại theo nhân viên được gán
        var agencyId = deployType == DeployType.AssignRunner
            ? await _userService.GetAgencyIdByIdAsync(model.UpdatedBy)
            : await _userService.GetAgencyIdByIdAsync(model.UserId);

        // This value is captured by the update lambdas below; e.g. for AssignRunner it is the
        // operator's agency (model.UpdatedBy), otherwise the assignee's (model.UserId).
        var assignAgencyId = agencyId;

        // AgencyId của nhân viên được gán, truyền cho bước lưu (chỉ AssignRunning / AssignRunner)
        int assigneeAgencyId = 0;
        // For the other deploy types assigneeAgencyId stays 0 when passed to the save step.
        if (deployType == DeployType.AssignRunning || deployType == DeployType.AssignRunner)
        {
            assigneeAgencyId = await _userService.GetAgencyIdByIdAsync(model.UserId);
        }

        var assignItems = new List<AssignItem>();

        // Any single failing order returns at once, before SaveAssignBatchAsync runs, so the batch
        // is either fully checked or nothing is saved.
        foreach (var order in orders)
        {
            // Lỗi cứng: OrderOps không tìm thấy
            if (order.OrderOps == null || order.OrderOps.Id <= 0)
            {
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, không tìm thấy thông tin triển khai";
                return result;
            }

            // Chặn: đơn đang chờ khách thanh toán cước trên App
            if (OrderPaymentRules.IsAwaitingAppPayment(fins.TryGetValue(order.Id, out var finData) ? finData : null))
            {
                // An awaiting-app-payment order stops the whole batch, not just that order.
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng có mã {order.Code} đang chờ khách thanh toán cước trên app, chưa triển khai được.";
                return result;
            }

            // Status và physical status phải nằm trong danh sách hợp lệ mới cho phép phân/lên lịch
            if (config.ValidStatuses.Contains(order.OrderOps.Status) &&
                config.ValidPhysicalStatuses.Contains(order.OrderOps.PhysicalStatus))
            {
                // The closure below captures current, user, config and model; nothing on the
                // entity changes until the AssignItem's action is invoked.
                var current = order;
                // The history text is built as operator name, then the config's template, then the
                // assignee name, then a period.
                var trackModel = new OrderTrackModel
                {
                    OrderId = order.Id,
                    OrderCode = order.Code,
                    Name = $"{model.UpdatedByUserName} {config.TrackMessageTemplate} {user.UserName}.",
                    OrderTrackType = OrderTrackType.OrderHistory,
                    TrackActionType = config.TrackAction,
                    PicId = user.Id,
                    PicUserName = user.UserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    ActionSource = ActionSource.AdminService,
                    PhoneContact = user.PhoneNumber
                };

                assignItems.Add(
                    new AssignItem(current, trackModel, () =>
                        {
                            // Besides moving the physical status to the config target, this sets
                            // both the current and the last person in charge to the assignee.
                            current.OrderOps.PhysicalStatus = config.TargetPhysicalStatus;
                            current.OrderOps.AgencyId = assignAgencyId;
                            current.OrderOps.PicId = user.Id;
                            current.OrderOps.PicUserName = user.UserName;
                            current.OrderOps.LastPicId = user.Id;
                            current.OrderOps.LastPicUserName = user.UserName;

                            current.OrderOps.UpdatedBy = model.UpdatedBy;
                            current.OrderOps.UpdatedByUserName = model.UpdatedByUserName;
                            current.UpdatedBy = model.UpdatedBy;
                            current.UpdatedByUserName = model.UpdatedByUserName;
                            current.UpdatedTime = currentTime;
                            current.OrderOps.UpdatedTime = currentTime;
                        }
                    ));
            }
            else
            {
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng có mã {order.Code} bị lỗi, trạng thái không hợp lệ";
                return result;
            }
        }

        // 4. Lưu hàng loạt (cập nhật đơn + ghi track)
        var isDeliveryRunner = deployType == DeployType.AssignRunner;
        // isDeliveryRunner and assigneeAgencyId are passed on to the save step, which writes the
        // final state into result.
        await SaveAssignBatchAsync(result, assignItems, model, assigneeAgencyId, isDeliveryRunner);

        return result;
    }

    /// <summary>
    /// Danh sách bưu cục dự kiến nhận đơn hoàn: các chi nhánh đang hoạt động.
    /// </summary>
    public async Task<List<ReturnAgencyOptionItem>> GetReturnAgencyOptionsAsync()
    {
        // This lists only active, non-deleted branch agencies, sorted by Name; pickup-and-delivery
        // agencies are left out here, although SetOrderReturn also accepts one.
        var rows = await _dbConnection.QueryAsync<ReturnAgencyOptionItem>(
            "SELECT [Id], [Code], [Name] FROM [Agency] WHERE [IsDeleted] = 0 AND [Status] = @Active AND [AgencyType] = @Branch ORDER BY [Name]",
            new
            {
                Active = (int)AgencyStatus.Active,
                Branch = (int)AgencyType.Branch
            });

        return rows.ToList();
    }

    /// <summary>
    /// Cập nhật đơn hàng hoàn về người gửi
    /// </summary>
    public async Task<BaseResult> SetOrderReturn(List<int> orderIds, int updatedBy, string updatedByUserName, int agencyId, int? returnAgencyId = null)
    {
        var result = new BaseResult();

        // Bên phát hoàn do NV chọn — phải là chi nhánh hoặc bưu cục đã lấy hàng
        AgencyType? returnAgencyType = null;
        // A null, zero or negative returnAgencyId means no explicit choice, and the default
        // planned-agency rule further down applies.
        if (returnAgencyId.HasValue && returnAgencyId.Value > 0)
        {
            // ExecuteScalarAsync yields null when no active, non-deleted agency has this Id, which
            // the next check reports as no longer active.
            returnAgencyType = await _dbConnection.ExecuteScalarAsync<AgencyType?>(
                "SELECT [AgencyType] FROM [Agency] WHERE [Id] = @Id AND [IsDeleted] = 0 AND [Status] = @Active",
                new { Id = returnAgencyId.Value, Active = (int)AgencyStatus.Active });

            if (!returnAgencyType.HasValue)
            {
                result.Result = Result.Failure;
                result.Message = "Bên phát hoàn đã chọn không còn hoạt động — chọn lại hoặc để mặc định bưu cục đã lấy hàng.";
                return result;
            }
            // Only Branch or PickUpAndDelivery agencies pass; a pickup-and-delivery agency is
            // further limited per order below.
            if (returnAgencyType != AgencyType.PickUpAndDelivery && returnAgencyType != AgencyType.Branch)
            {
                result.Result = Result.Failure;
                result.Message = "Bên phát hoàn chỉ chọn được chi nhánh Orvia hoặc để mặc định bưu cục đã lấy hàng.";
                return result;
            }
        }

        // Lấy danh sách orders cần update (cần navigation OrderOps + Addresses)
        var orders = await _orderRepository.Query()
                        .Include(o => o.OrderOps)
                        .Include(o => o.Addresses)
                        .Where(o => orderIds.Contains(o.Id) && !o.IsDeleted)
                        .ToListAsync();

        // Deleted orders are filtered out by the query, so an id list made up only of deleted
        // orders ends here.
        if (orders == null || orders.Count == 0)
        {
            result.Result = Result.Failure;
            result.Message = "Không tìm thấy đơn hàng nào";
            return result;
        }

        // Lists chuẩn bị cho commit (track + địa chỉ DeliveryTo mới)
        var tracks = new List<OrderTrackModel>();

        var currentTime = DateTimeHelper.CurrentTime();
        // New DeliveryTo addresses are collected here and inserted only after the order update
        // succeeds inside the transaction.
        var newReturnAddresses = new List<OrderAddress>();

        // Các bưu cục đang bật ví nội bộ
        var walletAgencies = await _franchiseLedger.LoadWalletEnabledAgencyIdsAsync();

        // Entities are changed in place while looping; if a later order fails a check, the method
        // returns before any save or transaction.
        foreach (var order in orders)
        {
            // Validate order has OrderOps
            if (order.OrderOps == null)
            {
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng {order.Code} không tìm thấy thông tin triển khai";
                return result;
            }

            // Validate: chỉ thực thi nếu order đang ở status PendingReturn hoặc Returning
            if (order.OrderOps.Status != OrderStatus.PendingReturn &&
                order.OrderOps.Status != OrderStatus.Returning)
            {
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng {order.Code} không ở trạng thái cho phép trả về (trạng thái hiện tại: {EnumHelper.GetDescription(order.OrderOps.Status)})";
                return result;
            }

            // Addresses is treated as empty when null, so the DeliveryTo check and clone step also
            // handle orders loaded without addresses.
            var addressList = order.Addresses?.ToList() ?? [];
            var hasDeliveryTo = addressList.Any(a => a.AddressType == AddressType.DeliveryTo);

            // An existing DeliveryTo is kept as is; only orders without one get a copy of their
            // CollectionFrom address, and an order with neither gets nothing.
            if (!hasDeliveryTo)
            {
                // Chưa có DeliveryTo → clone CollectionFrom thành DeliveryTo mới.
                var srcAddr = addressList.FirstOrDefault(a => a.AddressType == AddressType.CollectionFrom);
                if (srcAddr != null)
                {
                    // The cloned address copies contact, address and location fields, but
                    // ScheduledTime is cleared.
                    newReturnAddresses.Add(new OrderAddress
                    {
                        OrderId = order.Id,
                        AddressType = AddressType.DeliveryTo,
                        Name = srcAddr.Name,
                        PhoneNumber1 = srcAddr.PhoneNumber1,
                        PhoneNumber2 = srcAddr.PhoneNumber2,
                        Address1 = srcAddr.Address1,
                        Address2 = srcAddr.Address2,
                        CityId = srcAddr.CityId,
                        DistrictId = srcAddr.DistrictId,
                        WardId = srcAddr.WardId,
                        AddressLevelType = srcAddr.AddressLevelType,
                        Note = srcAddr.Note,
                        ScheduledTime = null
                    });
                }
            }

            // Bên phát hoàn là bưu cục giao nhận thì phải đúng bưu cục đã lấy hàng
            if (returnAgencyType == AgencyType.PickUpAndDelivery && order.OrderOps.AgencyPickedupId != returnAgencyId!.Value)
            {
                result.Result = Result.Failure;
                result.Message = $"Đơn hàng {order.Code}: bên phát hoàn chỉ là bưu cục đã lấy hàng hoặc một chi nhánh Orvia.";
                return result;
            }
            // An explicit choice always overwrites ReturnAgencyPlannedId. Without one, the pickup
            // agency is used only when any wallet-enabled agency exists and no planned value is
            // set yet. Example: AgencyPickedupId 12 with an unset planned id gives 12.
            if (returnAgencyId.HasValue && returnAgencyId.Value > 0)
            {
                order.OrderOps.ReturnAgencyPlannedId = returnAgencyId.Value;
            }
            else if (walletAgencies.Count > 0 && !order.OrderOps.ReturnAgencyPlannedId.HasValue && order.OrderOps.AgencyPickedupId > 0)
            {
                // Mạng còn ví nội bộ → hàng hoàn về bưu cục đã lấy hàng; chỉ set khi chưa có giá trị trước đó.
                order.OrderOps.ReturnAgencyPlannedId = order.OrderOps.AgencyPickedupId;
            }

            // Every order that passes the checks is given the reverse route direction and the
            // ReturnInProcess status, whether it came from PendingReturn or Returning.
            order.OrderOps.OrderDirection = OrderDirection.RouteReverseLostDelivery;

            // Update OrderOps
            order.OrderOps.Status = OrderStatus.ReturnInProcess;
            order.OrderOps.UpdatedBy = updatedBy;
            order.OrderOps.UpdatedByUserName = updatedByUserName;
            order.OrderOps.UpdatedTime = currentTime;

            // Update Order main entity
            order.UpdatedBy = updatedBy;
            order.UpdatedByUserName = updatedByUserName;
            order.UpdatedTime = currentTime;

            // Nếu order chưa có ExpectAgencyReturnId, tự tính từ địa chỉ DeliveryTo: Ward trước, sau đó District.
            if (order.OrderOps.ExpectAgencyReturnId == 0)
            {
                // ExpectAgencyReturnId is filled only when it is still 0, and then only from an
                // existing DeliveryTo address.
                var returnAddr = addressList.FirstOrDefault(a => a.AddressType == AddressType.DeliveryTo);
                if (returnAddr != null)
                {
                    // Priority: Ward (level 3) → District (level 2)
                    if (returnAddr.WardId > 0)
                    {
                        // The ward must exist at level 3 with an agency above 0. If the ward
                        // lookup finds no agency, the district is not tried, because the district
                        // branch runs only when WardId is not positive.
                        var ward = await _locationRepository.Query()
                            .Where(l => l.Id == returnAddr.WardId && l.Level == 3)
                            .FirstOrDefaultAsync();
                        if (ward != null && ward.AgencyId > 0)
                        {
                            order.OrderOps.ExpectAgencyReturnId = ward.AgencyId;
                        }
                    }
                    else if (returnAddr.DistrictId > 0)
                    {
                        // The district is used only when the address has no positive WardId, and
                        // it must be a level 2 location with a positive AgencyId.
                        var district = await _locationRepository.Query()
                            .Where(l => l.Id == returnAddr.DistrictId && l.Level == 2)
                            .FirstOrDefaultAsync();
                        if (district != null && district.AgencyId > 0)
                        {
                            order.OrderOps.ExpectAgencyReturnId = district.AgencyId;
                        }
                    }
                }
            }

            // Create track history
            var track = new OrderTrackModel
            {
                OrderId = order.Id,
                OrderCode = order.Code,
                Name = $"{updatedByUserName} cập nhật hoàn về người gửi.",
                OrderTrackType = OrderTrackType.OrderHistory,
                TrackActionType = TrackActionType.ReturningToAgency,
                UpdatedBy = updatedBy,
                UpdatedByUserName = updatedByUserName,
                ActionSource = ActionSource.AdminService,
                AgencyId = agencyId > 0 ? agencyId : null,
                PhoneContact = string.Empty,
                PicUserName = updatedByUserName
            };
            // Tracks are only collected here and are created after the order update inside the
            // transaction, so a track failure can still roll back the update.
            tracks.Add(track);
        }

        // Fee locks, the order update, the address inserts and the track creation share this
        // transaction, and any failure path below rolls all of them back together.
        using (var dbTransaction = _orderRepository.BeginTransaction())
        {
            try
            {
                // Chốt phí tại thời điểm hoàn về (cùng transaction để Rollback chung)
                if (walletAgencies.Count > 0)
                {
                    // Fee locking runs for every order in the batch once any agency has the wallet
                    // enabled, not just for orders whose agency is in that set.
                    await using var ledgerScope = new Soldevel.BackEnd.Infrastructures.Services.Network.FranchiseLedgerScope(dbTransaction);
                    foreach (var o in orders)
                    {
                        await _franchiseLedger.LockOfficialFeeAtReturnAsync(o.Id, ledgerScope);
                    }
                }

                // Zero affected rows is treated as failure and rolls back, so no addresses or
                // tracks are written.
                var rows = await _orderRepository.UpdateAsync(orders);

                if (rows > 0)
                {
                    // Insert địa chỉ DeliveryTo mới
                    if (newReturnAddresses.Any())
                    {
                        await _orderAddressRepository.InsertAsync(newReturnAddresses);
                    }

                    // A track result other than Success rolls back the order update, address
                    // inserts and fee locks, and its Result and Message are passed through to the
                    // caller.
                    var trackResult = await _orderTrackService.CreateAsync(tracks);
                    if (trackResult.Result != Result.Success)
                    {
                        await dbTransaction.RollbackAsync();
                        result.Result = trackResult.Result;
                        result.Message = "Lỗi tạo track: " + trackResult.Message;
                        return result;
                    }

                    // After commit, result keeps the value it had from construction, and the
                    // ledger step below checks that value.
                    await dbTransaction.CommitAsync();
                }
                else
                {
                    await dbTransaction.RollbackAsync();
                    result.Result = Result.Failure;
                    result.Message = "Cập nhật đơn hàng thất bại (UpdateAsync trả về 0)";
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Exceptions become Result.Error with the exception message, and the method
                // returns before the ledger step.
                await dbTransaction.RollbackAsync();
                result.Result = Result.Error;
                result.Message = $"Lỗi khi lưu trả về đơn hàng: {ex.Message}";
                return result;
            }
        }

        // Tạo bút toán franchise sau khi commit
        if (result.Result == Result.Success)
        {
            // These events run after commit and outside the transaction, so an error thrown here
            // propagates without undoing the saved return.
            foreach (var o in orders)
            {
                // Each order gets a FranchiseSettlement event, attributed to the operator and to
                // the agencyId passed by the caller.
                await _franchiseLedger.OnOrderEventAsync(o.Id, Lada.Framework.Data.Domains.Network.WalletEventType.FranchiseSettlement, updatedBy, updatedByUserName, agencyId);
            }
        }

        // On success the caller gets result as it was constructed, because no success branch above
        // sets Result or Message.
        return result;
    }
}
