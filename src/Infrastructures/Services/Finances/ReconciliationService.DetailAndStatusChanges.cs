/*
 * Implements the single-reconciliation operations of ReconciliationService: loading one
 * reconciliation with permission flags, and moving it from Draft to Confirmed, from Confirmed to
 * Transferred, or to Cancelled. Each operation reads the acting user's roles through _userService,
 * loads the reconciliation through _reconciliationRepository, checks its current status, and saves
 * the new status. For every linked order it then builds an OrderTrackModel and passes the whole
 * batch to _orderTrackService in one call. Transfer and cancel also change the CodStage of the
 * OrderFin rows whose Id matches the linked order ids, and transfer records a transaction
 * afterwards. A private helper generates day-based reconciliation codes.
 */
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Orders;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

public partial class ReconciliationService : IReconciliationService
{
    /// <summary>
    /// Returns null both when the id does not exist and when the caller lacks access, so callers
    /// cannot tell the two cases apart. The Founder role grants both the confirm and transfer
    /// flags, whatever other roles the user has.
    /// </summary>
    public async Task<ReconciliationDetailModel?> GetById(int id, CurrentUser currentUser)
    {
        // Kiểm tra quyền
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        var canConfirm = isFounder || roles.Any(r => r.Equals("Reconciliation.Confirm", StringComparison.OrdinalIgnoreCase));
        var canTransfer = isFounder || roles.Any(r => r.Equals("Reconciliation.Transfer", StringComparison.OrdinalIgnoreCase));

        // Customer must be included because the access check reads Customer.ManagerId. VatInfo and
        // the orders with their Order entities are loaded so ToDetailModel can build the full
        // detail view from this one query.
        var reconciliation = await _reconciliationRepository.Query()
            .Include(r => r.Customer)
            .Include(r => r.VatInfo)
            .Include(r => r.Orders)
                .ThenInclude(ro => ro.Order)
            .FirstOrDefaultAsync(r => r.Id == id);

        if (reconciliation == null)
            return null;

        // Kiểm tra quyền truy cập
        // Người tạo luôn có quyền xem đối soát của mình
        var hasPermissionFromCreator = reconciliation.CreatedBy == currentUser.UserId;
        
        // Nếu không phải người tạo, kiểm tra quyền truy cập khách hàng
        if (!hasPermissionFromCreator && !await CoQuyenTruyCapKhachHangAsync(reconciliation.Customer.ManagerId, reconciliation.CustomerId, currentUser.UserId))
        {
            // The creator of a reconciliation skips the customer-access check. Every other user
            // needs CoQuyenTruyCapKhachHangAsync to pass for the customer's manager id, the
            // customer id and their own user id.
            return null;
        }

        var model = reconciliation.ToDetailModel();
        // The flags combine role and status, using the same status rules that Confirm and
        // UpdateTransferred enforce. For example, a user with the Reconciliation.Confirm role who
        // views a Confirmed reconciliation gets CanConfirm false.
        model.CanConfirm = canConfirm && model.Status == ReconciliationStatus.Draft;
        model.CanTransfer = canTransfer && model.Status == ReconciliationStatus.Confirmed;

        return model;
    }

    /// <summary>
    /// Moves a Draft reconciliation to Confirmed and adds a ReconciliationApproved tracking entry
    /// to each of its orders. Problems are reported through BaseResult, not thrown, except for
    /// failures in the role lookup, which runs before the try block.
    /// </summary>
    public async Task<BaseResult> Confirm(int id, CurrentUser currentUser)
    {
        var result = new BaseResult { Result = Result.Success };

        // Kiểm tra quyền confirm
        var roles = await _userService.GetRolesAsync(currentUser.UserId);
        var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        var canConfirm = isFounder || roles.Any(r => r.Equals("Reconciliation.Confirm", StringComparison.OrdinalIgnoreCase));

        // canConfirm is already true for Founders, so this check fails only when the user has
        // neither the Founder role nor the Reconciliation.Confirm role.
        if (!isFounder && !canConfirm)
        {
            result.Result = Result.Failed;
            result.Message = "Bạn không thể xác nhận đối soát do không có quyền";
            return result;
        }

        try
        {
            var reconciliation = await _reconciliationRepository.Query()
                .FirstOrDefaultAsync(r => r.Id == id);

            if (reconciliation == null)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy đối soát";
                return result;
            }

            // Only Draft can be confirmed, so Confirmed, Transferred and Cancelled reconciliations
            // are all rejected with the same message.
            if (reconciliation.Status != ReconciliationStatus.Draft)
            {
                result.Result = Result.Failed;
                result.Message = "Chỉ có thể xác nhận đối soát ở trạng thái Nháp";
                return result;
            }

            reconciliation.Status = ReconciliationStatus.Confirmed;
            reconciliation.ApprovedBy = currentUser.UserId;
            reconciliation.ApprovedByUsername = currentUser.UserName;
            // UpdateCommonInt returns the entity, and the result is assigned back before saving,
            // so the audit fields it sets for this user are included in the update.
            reconciliation = reconciliation.UpdateCommonInt(currentUser.UserId, currentUser.UserName);

            // The status change is saved before the tracking entries are built. An exception in
            // the later steps is caught and reported as Failed after this update call has already
            // completed.
            await _reconciliationRepository.UpdateAsync(reconciliation);

            // Create order tracking for reconciliation approval
            var reconciliationOrders = await _reconciliationOrderRepository.Query()
                .Where(ro => ro.ReconciliationId == id)
                .ToListAsync();

            var orderTrackModels = new List<OrderTrackModel>();
            foreach (var reconOrder in reconciliationOrders)
            {
                // PicId and UpdatedBy are both the confirming user. PhoneContact is set to an
                // empty string rather than left unset.
                var orderTrackModel = new OrderTrackModel
                {
                    OrderId = reconOrder.OrderId,
                    OrderCode = reconOrder.OrderCode,
                    Name = $"Đối soát {reconciliation.Code} được duyệt bởi {currentUser.UserName}",
                    OrderTrackType = OrderTrackType.Tracking,
                    TrackActionType = TrackActionType.ReconciliationApproved,
                    PicId = currentUser.UserId,
                    PicUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName,
                    ActionSource = ActionSource.FromAdmin,
                    PhoneContact = ""
                };
                orderTrackModels.Add(orderTrackModel);
            }
            
            // Skips the tracking service when the reconciliation has no linked orders.
            if (orderTrackModels.Any())
            {
                await _orderTrackService.CreateAsync(orderTrackModels);
            }

            result.Message = "Xác nhận đối soát thành công";

        }
        catch (Exception ex)
        {
            result.Result = Result.Failed;
            result.Message = $"Lỗi khi xác nhận đối soát: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Marks a Confirmed reconciliation as Transferred, moves its orders' CodStage to Transferred,
    /// logs tracking entries and creates a reconciliation transaction. The acting user is taken
    /// from model.TransferredBy, not from a CurrentUser argument, so the role check applies to
    /// whoever the model names.
    /// </summary>
    public async Task<BaseResult> UpdateTransferred(TransferReconciliationModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        // Kiểm tra quyền transfer
        var roles = await _userService.GetRolesAsync(model.TransferredBy);
        var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        var canTransfer = isFounder || roles.Any(r => r.Equals("Reconciliation.Transfer", StringComparison.OrdinalIgnoreCase));

        if (!isFounder && !canTransfer)
        {
            result.Result = Result.Failed;
            result.Message = "Bạn không thể cập nhật chuyển tiền do chưa có quyền";
            return result;
        }

        try
        {
            // Validation runs after the role check, so an unauthorised caller gets the permission
            // message even when the model is also invalid. Multiple errors are joined with "; "
            // into a single message.
            var errors = model.Validate();
            if (errors.Any())
            {
                result.Result = Result.Failed;
                result.Message = string.Join("; ", errors);
                return result;
            }

            // Orders are included because the same loaded list supplies both the OrderFin ids and
            // the tracking entries below.
            var reconciliation = await _reconciliationRepository.Query()
                .Include(r => r.Orders)
                .FirstOrDefaultAsync(r => r.Id == model.ReconciliationId);

            if (reconciliation == null)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy đối soát";
                return result;
            }

            if (reconciliation.Status != ReconciliationStatus.Confirmed)
            {
                result.Result = Result.Failed;
                result.Message = "Chỉ có thể cập nhật chuyển khoản cho đối soát đã xác nhận";
                return result;
            }

            reconciliation.Status = ReconciliationStatus.Transferred;
            // The transfer time is DateTimeOffset.Now, taken on the server, and is not copied from
            // the model.
            reconciliation.TransferDate = DateTimeOffset.Now;
            reconciliation.TransferredBy = model.TransferredBy;
            reconciliation.TransferredByUsername = model.TransferredByUsername;
            
            // TransferInfo is stored as a JSON string with the properties Method, Note and
            // AdditionalInfo. Method holds the enum member name, not its number, because ToString
            // is called first.
            var transferInfo = new
            {
                Method = model.TransferMethod.ToString(),
                Note = model.Note,
                AdditionalInfo = model.AdditionalInfo
            };
            reconciliation.TransferInfo = JsonSerializer.Serialize(transferInfo);
            reconciliation = reconciliation.UpdateCommonInt(model.TransferredBy, model.TransferredByUsername);

            await _reconciliationRepository.UpdateAsync(reconciliation);

            // Cập nhật trạng thái CodStage của các đơn hàng thành Transferred (12)
            var orderIds = reconciliation.Orders.Select(ro => ro.OrderId).ToList();
            // OrderFin rows are matched on their own Id against the order ids, so an OrderFin
            // shares its Id with its order. Orders that have no matching OrderFin row are skipped
            // without any error.
            var orderFins = await _orderFinRepository.Query()
                .Where(of => orderIds.Contains(of.Id))
                .ToListAsync();

            foreach (var orderFin in orderFins)
            {
                orderFin.CodStage = OrderFinEnum.OrderCodStage.Transferred;
                orderFin.UpdateCommonInt(model.TransferredBy, model.TransferredByUsername);
                // Each OrderFin is updated with its own awaited call, one after another, inside
                // the same try block as the reconciliation update.
                await _orderFinRepository.UpdateAsync(orderFin);
            }

            // Create order tracking for reconciliation transfer
            var orderTrackModels = new List<OrderTrackModel>();
            foreach (var reconOrder in reconciliation.Orders)
            {
                var orderTrackModel = new OrderTrackModel
                {
                    OrderId = reconOrder.OrderId,
                    OrderCode = reconOrder.OrderCode,
                    Name = $"Đối soát {reconciliation.Code} đã chuyển tiền bởi {model.TransferredByUsername}",
                    OrderTrackType = OrderTrackType.Tracking,
                    TrackActionType = TrackActionType.ReconciliationTransData,
                    PicId = model.TransferredBy,
                    PicUserName = model.TransferredByUsername,
                    UpdatedBy = model.TransferredBy,
                    UpdatedByUserName = model.TransferredByUsername,
                    ActionSource = ActionSource.FromAdmin,
                    PhoneContact = ""
                };
                orderTrackModels.Add(orderTrackModel);
            }
            
            if (orderTrackModels.Any())
            {
                await _orderTrackService.CreateAsync(orderTrackModels);
            }

            // Tạo ReconciliationTransaction
            await CreateReconciliationTransaction(reconciliation, model);

            result.Message = "Cập nhật chuyển khoản thành công";

        }
        catch (Exception ex)
        {
            result.Result = Result.Failed;
            result.Message = $"Lỗi khi cập nhật chuyển khoản: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Cancels a Draft or Confirmed reconciliation, appends the reason to its Note, sets its
    /// orders' CodStage to AccountantDataCanceled and logs tracking entries. Founders and
    /// Accountants may cancel any reconciliation; anyone else only those whose customer they
    /// manage.
    /// </summary>
    public async Task<BaseResult> Cancel(CancelReconciliationModel model)
    {
        var result = new BaseResult { Result = Result.Success };

        // Kiểm tra quyền cancel
        var roles = await _userService.GetRolesAsync(model.CancelledBy);
        var isFounder = roles.Any(r => r.Equals("Founder", StringComparison.OrdinalIgnoreCase));
        var isAccountant = roles.Any(r => r.Equals("Accountant", StringComparison.OrdinalIgnoreCase));

        try
        {
            // Validate input
            var errors = model.Validate();
            if (errors.Any())
            {
                result.Result = Result.Failed;
                result.Message = string.Join("; ", errors);
                return result;
            }

            var reconciliation = await _reconciliationRepository.Query()
                .Include(r => r.Orders)
                .Include(r => r.Customer)
                .FirstOrDefaultAsync(r => r.Id == model.ReconciliationId);

            if (reconciliation == null)
            {
                result.Result = Result.Failed;
                result.Message = "Không tìm thấy đối soát";
                return result;
            }

            // Transferred and Cancelled are both final here, which leaves Draft and Confirmed as
            // the only cancellable statuses.
            if (reconciliation.Status == ReconciliationStatus.Transferred)
            {
                result.Result = Result.Failed;
                result.Message = "Không thể hủy đối soát đã chuyển tiền";
                return result;
            }

            if (reconciliation.Status == ReconciliationStatus.Cancelled)
            {
                result.Result = Result.Failed;
                result.Message = "Đối soát đã được hủy trước đó";
                return result;
            }

            // Kiểm tra quyền hủy: người quản lý khách hàng có quyền hủy
            if (!isFounder && !isAccountant && reconciliation.Customer.ManagerId != model.CancelledBy)
            {
                result.Result = Result.Failed;
                result.Message = "Bạn không thể hủy đối soát do khách hàng này không phải do bạn quản lý";
                return result;
            }

            reconciliation.Status = ReconciliationStatus.Cancelled;
            // Appends to an existing Note rather than replacing it. For example, Note "abc" with
            // reason "X" becomes "abc\nHủy: X", and an empty Note becomes "Hủy: X".
            reconciliation.Note = string.IsNullOrEmpty(reconciliation.Note) 
                ? $"Hủy: {model.CancelReason}" 
                : $"{reconciliation.Note}\nHủy: {model.CancelReason}";
                
            // The model's extra note goes on its own line after the reason, so the example above
            // with Note "n" ends with "\nGhi chú: n".
            if (!string.IsNullOrEmpty(model.Note))
            {
                reconciliation.Note += $"\nGhi chú: {model.Note}";
            }

            reconciliation = reconciliation.UpdateCommonInt(model.CancelledBy, model.CancelledByUsername);
            await _reconciliationRepository.UpdateAsync(reconciliation);

            // Cập nhật trạng thái CodStage của các đơn hàng thành AccountantDataCanceled (9)
            var orderIds = reconciliation.Orders.Select(ro => ro.OrderId).ToList();
            // The matching rule is the same as in UpdateTransferred, with OrderFin.Id compared
            // against the linked order ids.
            var orderFins = await _orderFinRepository.Query()
                .Where(of => orderIds.Contains(of.Id))
                .ToListAsync();

            foreach (var orderFin in orderFins)
            {
                orderFin.CodStage = OrderFinEnum.OrderCodStage.AccountantDataCanceled;
                orderFin.UpdateCommonInt(model.CancelledBy, model.CancelledByUsername);
                await _orderFinRepository.UpdateAsync(orderFin);
            }

            // Create order tracking cho các đơn hàng trong đối soát bị hủy
            var orderTrackModels = new List<OrderTrackModel>();
            foreach (var reconOrder in reconciliation.Orders)
            {
                // The tracking name carries the cancel reason, and the extra-note line is added
                // only when model.Note is not empty.
                var orderTrackModel = new OrderTrackModel
                {
                    OrderId = reconOrder.OrderId,
                    OrderCode = reconOrder.OrderCode,
                    Name = $"Đối soát {reconciliation.Code} bị hủy bởi {model.CancelledByUsername}\nLý do hủy: {model.CancelReason}" + 
                          (!string.IsNullOrEmpty(model.Note) ? $"\nGhi chú: {model.Note}" : ""),
                    OrderTrackType = OrderTrackType.Tracking,
                    TrackActionType = TrackActionType.DataReconciliationCanceled,
                    PicId = model.CancelledBy,
                    PicUserName = model.CancelledByUsername,
                    UpdatedBy = model.CancelledBy,
                    UpdatedByUserName = model.CancelledByUsername,
                    ActionSource = ActionSource.FromAdmin,
                    PhoneContact = ""
                };
                orderTrackModels.Add(orderTrackModel);
            }
            
            if (orderTrackModels.Count > 0)
            {
                await _orderTrackService.CreateAsync(orderTrackModels);
            }

            result.Message = "Hủy đối soát thành công";
        }
        catch (Exception ex)
        {
            result.Result = Result.Failed;
            result.Message = $"Lỗi khi hủy đối soát: {ex.Message}";
        }

        return result;
    }
    
    // Giữ lại phiên bản cũ để tương thích ngược
    [Obsolete("Sử dụng Cancel(CancelReconciliationModel model) thay thế")]
    public async Task<BaseResult> Cancel(int id, CurrentUser currentUser)
    {
        // Wraps the model-based Cancel with a fixed reason, an empty Note and a UtcNow cancel
        // time. Because Note is empty, neither the reconciliation note nor the tracking name gets
        // the extra-note line.
        var model = new CancelReconciliationModel
        {
            ReconciliationId = id,
            CancelReason = "Hủy đối soát từ hệ thống",
            Note = "",
            CancelledBy = currentUser.UserId,
            CancelledByUsername = currentUser.UserName,
            CancelledTime = DateTimeOffset.UtcNow,
            CreateOrderTrack = true,
            SendNotification = false
        };
        
        // All status and permission checks, and error reporting, are handled by the model-based
        // overload.
        return await Cancel(model);
    }

    /// <summary>
    /// Builds the next code for the current local day as "RC" plus yyMMdd plus a three-digit
    /// counter. For example, if the highest code with today's prefix ends in 007, that suffix
    /// parses to 7 and the result is the prefix followed by 008.
    /// </summary>
    private async Task<string> GenerateReconciliationCode()
    {
        var now = DateTimeOffset.Now;
        var prefix = $"RC{now:yyMMdd}";
        
        // The highest existing code is found by sorting the Code strings in descending order and
        // taking the first one that starts with today's prefix.
        var lastCode = await _reconciliationRepository.Query()
            .Where(r => r.Code.StartsWith(prefix))
            .OrderByDescending(r => r.Code)
            .Select(r => r.Code)
            .FirstOrDefaultAsync();

        int nextNumber = 1;
        // The counter restarts at 1 when no code exists for today, when the latest code is shorter
        // than the prefix plus three characters, or when its suffix is not a number.
        if (!string.IsNullOrEmpty(lastCode) && lastCode.Length >= prefix.Length + 3)
        {
            var numberPart = lastCode.Substring(prefix.Length);
            if (int.TryParse(numberPart, out int currentNumber))
            {
                nextNumber = currentNumber + 1;
            }
        }

        // D3 pads the counter to at least three digits, so 1 becomes "001". Larger values are
        // written out in full.
        return $"{prefix}{nextNumber:D3}"; // RCYYMMDD001, RCYYMMDD002, etc.
    }
}
