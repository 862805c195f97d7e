using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService : IFuelRefillService
{
    /// <summary>
    /// Cập nhật thông tin đổ dầu
    /// </summary>
    public async Task<BaseResult> UpdateRefillAsync(FuelRefillUpdateModel model, CurrentUser currentUser)
    {
        var result = new BaseResult { Result = Result.Fail };
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy bản ghi đổ dầu";
                return result;
            }

            // Không cho sửa phiếu đã chốt vào kỳ lương
            if (fuelRefill.IsPayrollLocked)
            {
                result.Message = "Phiếu đã được chốt vào kỳ lương, không thể chỉnh sửa";
                return result;
            }

            // Validate truck exists
            var truck = await _truckRepository.GetByIdAsync(model.TruckId);
            if (truck == null)
            {
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // Validate fuel card exists if provided
            Lada.Framework.Data.Domains.Finance.FuelCard fuelCard = null;
            if (model.FuelCardId.HasValue)
            {
                fuelCard = await _fuelCardRepository.GetByIdAsync(model.FuelCardId.Value);
                if (fuelCard == null)
                {
                    result.Message = "Không tìm thấy thẻ xăng dầu";
                    return result;
                }
            }

            // Calculate derived fields
            int previousOdo = model.PreviousOdo;
            // The previous ODO comes from the caller and is not looked up. If the two readings are
            // equal, distance is 0 and the quota is 0.
            int distanceKm = model.CurrentOdo - previousOdo;
            if (distanceKm < 0)
            {
                result.Message = $"ODO hiện tại ({model.CurrentOdo}) không được nhỏ hơn ODO trước đó ({previousOdo})";
                return result;
            }

            decimal fuelQuotaPer100Km = truck.FuelQuotaPer100Km;
            // Quota is the distance times the truck's current litres per 100 km. For example, 250
            // km at 32 L/100km gives 80 L. The rate is copied onto the slip, so later changes to
            // the truck's rate do not alter this slip.
            decimal quotaLiters = distanceKm > 0 ? (distanceKm * fuelQuotaPer100Km / 100) : 0;
            // A positive difference means less fuel was used than the quota allows; a negative one
            // means more was used.
            decimal differenceLiters = quotaLiters - model.ActualLiters;

            // Update fuel refill record
            fuelRefill.TruckId = model.TruckId;
            fuelRefill.FuelCardId = model.FuelCardId;
            fuelRefill.DriverId = model.DriverId;
            fuelRefill.PreviousOdo = previousOdo;
            fuelRefill.CurrentOdo = model.CurrentOdo;
            fuelRefill.DistanceKm = distanceKm;
            fuelRefill.Amount = model.Amount;
            fuelRefill.UnitPrice = model.UnitPrice;
            fuelRefill.ActualLiters = model.ActualLiters;
            fuelRefill.FuelQuotaPer100Km = fuelQuotaPer100Km;
            fuelRefill.QuotaLiters = quotaLiters;
            fuelRefill.DifferenceLiters = differenceLiters;
            fuelRefill.StationName = model.StationName;
            fuelRefill.StationAddress = model.StationAddress;
            // The incoming time is converted to server-local time before storing, so the ordering
            // by RefillTime below depends on the server's time zone.
            fuelRefill.RefillTime = model.RefillTime.ToLocalTime();
            fuelRefill.Notes = model.Notes;

            // Editing does not check status, and it does not recalculate the chain, so later slips
            // keep their earlier previous-ODO values.
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // Update truck's LastRefillOdo if this is the latest refill
            var latestRefill = await _fuelRefillRepository.Query()
                .Where(x => x.TruckId == model.TruckId && !x.IsDeleted)
                .OrderByDescending(x => x.RefillTime)
                .ThenByDescending(x => x.Id)
                .FirstOrDefaultAsync();

            if (latestRefill != null && latestRefill.Id == model.Id)
            {
                await _truckService.UpdateLastRefillOdo(model.TruckId, model.CurrentOdo);
            }

            result.Result = Result.Success;
            result.Message = "Cập nhật thông tin đổ dầu thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }
        return result;
    }

    /// <summary>
    /// Xóa bản ghi đổ dầu
    /// </summary>
    public async Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser)
    {
        var result = new BaseResult { Result = Result.Fail };
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy bản ghi đổ dầu";
                return result;
            }

            // Không cho xóa phiếu đã chốt vào kỳ lương
            if (fuelRefill.IsPayrollLocked)
            {
                result.Message = "Phiếu đã được chốt vào kỳ lương, không thể xóa";
                return result;
            }

            // Lưu thông tin xe để tính lại chuỗi đổ dầu sau khi xóa
            int truckId = fuelRefill.TruckId;
            var refillTime = fuelRefill.RefillTime;

            // Soft delete associated media
            var mediaList = await _fuelRefillMediaRepository.Query()
                .Where(x => x.FuelRefillId == id && !x.IsDeleted)
                .ToListAsync();
            // Media are soft-deleted one by one before the slip itself.
            foreach (var media in mediaList)
            {
                media.IsDeleted = true;
                media.UpdatedBy = currentUser.UserId;
                media.UpdatedByUserName = currentUser.UserName;
                media.UpdatedTime = DateTimeOffset.Now;
                await _fuelRefillMediaRepository.UpdateAsync(media);
            }

            // Gỡ giao dịch đối soát (nếu có) để có thể được đối soát lại
            if (fuelRefill.FuelCardTransactionId.HasValue)
            {
                var transaction = await _transactionRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == fuelRefill.FuelCardTransactionId.Value && !x.IsDeleted);
                if (transaction != null && transaction.FuelRefillId == fuelRefill.Id)
                {
                    transaction.FuelRefillId = null;
                    transaction.IsReconciled = false;
                    transaction.UpdatedTime = DateTimeOffset.Now;
                    transaction.UpdatedBy = currentUser.UserId;
                    transaction.UpdatedByUserName = currentUser.UserName;
                    await _transactionRepository.UpdateAsync(transaction);
                }
            }

            // Soft delete fuel refill
            fuelRefill.IsDeleted = true;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // The chain is recalculated from the deleted slip's own time, using the truck id and
            // time captured before the soft delete, so the slips after it get their previous-ODO
            // figures again without it.
            await RecalculateChainFromAsync(truckId, refillTime, currentUser);

            result.Result = Result.Success;
            result.Message = "Xóa bản ghi đổ dầu thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }
        return result;
    }

    /// <summary>
    /// Handle transaction reconciliation when updating FuelRefill
    /// Removes old reconciliation and establishes new one if transaction changed
    /// </summary>
    private async Task HandleTransactionReconciliationAsync(FuelRefill fuelRefill, Guid? newTransactionId, int? fuelCardId, CurrentUser currentUser)
    {
        var oldTransactionId = fuelRefill.FuelCardTransactionId;
        
        // No change needed
        if (oldTransactionId == newTransactionId)
        {
            return;
        }

        // Remove old reconciliation if exists
        if (oldTransactionId.HasValue)
        {
            var oldTransaction = await _transactionRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == oldTransactionId.Value && !x.IsDeleted);
            
            if (oldTransaction != null)
            {
                oldTransaction.FuelRefillId = null;
                oldTransaction.IsReconciled = false;
                oldTransaction.UpdatedTime = DateTimeOffset.Now;
                oldTransaction.UpdatedBy = currentUser.UserId;
                oldTransaction.UpdatedByUserName = currentUser.UserName;
                await _transactionRepository.UpdateAsync(oldTransaction);
            }
        }

        // Establish new reconciliation if new transaction provided
        if (newTransactionId.HasValue)
        {
            var newTransaction = await _transactionRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == newTransactionId.Value && !x.IsDeleted);
            
            // If the new transaction id refers to nothing, or to a deleted transaction, the slip's
            // link is cleared, since the old transaction was released above.
            if (newTransaction != null)
            {
                // Validate transaction belongs to the selected fuel card
                if (fuelCardId.HasValue && newTransaction.FuelCardId != fuelCardId.Value)
                {
                    throw new InvalidOperationException("Giao dịch không thuộc thẻ xăng dầu đã chọn");
                }

                // Check if transaction is already reconciled with another refill
                if (newTransaction.IsReconciled && newTransaction.FuelRefillId != fuelRefill.Id)
                {
                    throw new InvalidOperationException("Giao dịch đã được đối soát với lần đổ dầu khác");
                }

                // Update FuelRefill with new transaction
                fuelRefill.FuelCardTransactionId = newTransactionId.Value;
                await _fuelRefillRepository.UpdateAsync(fuelRefill);

                // Update transaction with new refill
                newTransaction.FuelRefillId = fuelRefill.Id;
                newTransaction.IsReconciled = true;
                newTransaction.UpdatedTime = DateTimeOffset.Now;
                newTransaction.UpdatedBy = currentUser.UserId;
                newTransaction.UpdatedByUserName = currentUser.UserName;
                await _transactionRepository.UpdateAsync(newTransaction);
            }
            else
            {
                fuelRefill.FuelCardTransactionId = null;
                await _fuelRefillRepository.UpdateAsync(fuelRefill);
            }
        }
        else
        {
            // Remove reconciliation (transaction removed)
            fuelRefill.FuelCardTransactionId = null;
            await _fuelRefillRepository.UpdateAsync(fuelRefill);
        }
    }

    /// <summary>
    /// Duyệt phiếu tra dầu
    /// - Gán mã giao dịch đối soát (bắt buộc đối với phiếu đổ bằng thẻ)
    /// - Tính lại số ODO và định mức
    /// </summary>
    public async Task<BaseResult> ApproveFuelRefill(int id, Guid? transactionId, CurrentUser currentUser, int? overridePreviousOdo = null, int? overrideCurrentOdo = null)
    {
        var result = new BaseResult { Result = Result.Fail };
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .Include(x => x.Truck)
                .Include(x => x.Driver)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy phiếu đổ dầu";
                return result;
            }

            // Only pending slips can be approved. An approved slip must be unapproved first, which
            // releases its transaction.
            if (fuelRefill.Status != FuelRefillStatus.PendingApproval)
            {
                result.Message = "Chỉ có thể duyệt phiếu đang ở trạng thái chờ duyệt";
                return result;
            }

            // Nếu thanh toán bằng thẻ thì bắt buộc có giao dịch đối soát
            if (fuelRefill.PaymentMethod == FuelRefillPaymentMethod.FuelCard && !transactionId.HasValue)
            {
                result.Message = "Phiếu đổ bằng thẻ bắt buộc phải chọn giao dịch thẻ xăng để đối soát";
                return result;
            }

            // 1. Gán giao dịch đối soát (nếu có)
            if (transactionId.HasValue)
            {
                // This is set before the transaction is checked. If the check below fails, the
                // method returns before saving, so the in-memory change is not persisted by this
                // method.
                fuelRefill.FuelCardTransactionId = transactionId.Value;
            }

            // This checks the slip's stored id, not just the argument, so a transaction linked
            // earlier is re-validated and re-stamped even when no new id is passed. If that
            // transaction no longer exists, a card-paid slip is not approved.
            if (fuelRefill.FuelCardTransactionId.HasValue)
            {
                var transaction = await _transactionRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == fuelRefill.FuelCardTransactionId.Value && !x.IsDeleted);
                if (transaction != null)
                {
                    // A transaction can be reconciled with only one slip. Linking it again to the
                    // same slip is allowed, so approving twice against one transaction does not
                    // fail here.
                    if (transaction.IsReconciled && transaction.FuelRefillId != fuelRefill.Id)
                    {
                        result.Message = "Giao dịch đã được đối soát với lần đổ dầu khác";
                        return result;
                    }
                    transaction.FuelRefillId = fuelRefill.Id;
                    transaction.IsReconciled = true;
                    transaction.UpdatedTime = DateTimeOffset.Now;
                    transaction.UpdatedBy = currentUser.UserId;
                    transaction.UpdatedByUserName = currentUser.UserName;
                    await _transactionRepository.UpdateAsync(transaction);

                    // Đồng bộ FuelCardId theo giao dịch
                    fuelRefill.FuelCardId = transaction.FuelCardId;
                }
                else if (fuelRefill.PaymentMethod == FuelRefillPaymentMethod.FuelCard)
                {
                    result.Message = "Không tìm thấy giao dịch thẻ xăng dầu để đối soát";
                    return result;
                }
            }

            // 2. Đồng bộ số ODO
            if (overrideCurrentOdo.HasValue && overrideCurrentOdo.Value > 0)
            {
                fuelRefill.CurrentOdo = overrideCurrentOdo.Value;
            }

            // With no usable override, the previous ODO is derived from the truck's other slips
            // around this slip's refill time, excluding this slip.
            int previousOdo = overridePreviousOdo.HasValue && overridePreviousOdo.Value > 0
                ? overridePreviousOdo.Value
                : await ResolvePreviousOdoAsync(fuelRefill.TruckId, fuelRefill.RefillTime, fuelRefill.Id);
            ApplyOdoDerivedValues(fuelRefill, previousOdo);

            // 3. Mark as approved
            fuelRefill.Status = FuelRefillStatus.Approved;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // Runs after the slip has been saved as Approved, so the recalculation sees it; the id
            // is passed so the chain can treat this slip specially, unlike the reject and delete
            // calls, which pass no id.
            await RecalculateChainFromAsync(fuelRefill.TruckId, fuelRefill.RefillTime, currentUser, fuelRefill.Id);

            result.Result = Result.Success;
            result.Message = "Đã duyệt phiếu đổ dầu thành công";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }
        return result;
    }

    /// <summary>
    /// Tạo chi phí tiền mặt tự động cho phiếu đổ dầu tiền mặt
    /// </summary>
    private async Task CreateAutoExpenseForFuelRefill(FuelRefill fuelRefill, CurrentUser approver)
    {
        // Lấy category ID từ config
        var categoryIdStr = await _appConfigService.GetConfigValueAsync("FuelRefill.ExpenseCategoryId");
        // If the category config is missing or not an integer, no expense is created and no error
        // is raised.
        if (string.IsNullOrEmpty(categoryIdStr) || !int.TryParse(categoryIdStr, out int expenseCategoryId))
        {
            // Nếu không có config hoặc config không hợp lệ, bỏ qua tạo expense
            return;
        }

        // Lấy thông tin xe và lái xe
        var truckInfo = fuelRefill.Truck?.LicensePlate ?? $"Xe #{fuelRefill.TruckId}";
        var driverInfo = fuelRefill.Driver?.FullName ?? $"Lái xe #{fuelRefill.DriverId}";

        // Tạo description tự động
        var description = $"Đổ dầu tiền mặt - {truckInfo} - {driverInfo} - {fuelRefill.RefillTime:dd/MM/yyyy HH:mm}";

        // Tạo ExpenseModel
        var expenseModel = new Infrastructures.DTO.Models.Finances.ExpenseModel
        {
            Id = Guid.NewGuid(),
            Description = description,
            Amount = fuelRefill.Amount,
            ExpenseCategoryId = expenseCategoryId,
            Note = $"Tạo tự động từ phiếu đổ dầu #{fuelRefill.Id}"
        };

        // Tạo CurrentUser cho lái xe
        var expenseCurrentUser = new CurrentUser
        {
            UserId = fuelRefill.DriverId, // Sử dụng DriverId làm người tạo
            UserName = fuelRefill.Driver?.UserName ?? "system"
        };

        // Gọi ExpenseService để tạo expense
        await _expenseService.CreateOrUpdate(expenseModel, expenseCurrentUser);
    }

    /// <summary>
    /// Từ chối phiếu tra dầu
    /// </summary>
    public async Task<BaseResult> RejectFuelRefill(int id, string reason, CurrentUser currentUser)
    {
        var result = new BaseResult { Result = Result.Fail };
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy phiếu đổ dầu";
                return result;
            }

            if (fuelRefill.Status != FuelRefillStatus.PendingApproval)
            {
                result.Message = "Chỉ có thể từ chối phiếu đang ở trạng thái chờ duyệt";
                return result;
            }

            int rejectTruckId = fuelRefill.TruckId;
            var rejectRefillTime = fuelRefill.RefillTime;

            fuelRefill.Status = FuelRefillStatus.Rejected;
            fuelRefill.RejectReason = reason;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // The chain is recalculated from the rejected slip's time, using values captured
            // before the status change, so later slips stop relying on this slip's odometer.
            await RecalculateChainFromAsync(rejectTruckId, rejectRefillTime, currentUser);

            result.Result = Result.Success;
            result.Message = "Đã từ chối phiếu đổ dầu";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }
        return result;
    }

    /// <summary>
    /// Bỏ duyệt phiếu tra dầu (Approved -> PendingApproval)
    /// - Gỡ giao dịch đối soát thẻ xăng (nếu có) để tái sử dụng
    /// - Đưa phiếu về trạng thái chờ duyệt, cho phép sửa/duyệt lại
    /// </summary>
    public async Task<BaseResult> UnapproveFuelRefill(int id, CurrentUser currentUser)
    {
        var result = new BaseResult { Result = Result.Fail };
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy phiếu đổ dầu";
                return result;
            }

            if (fuelRefill.Status != FuelRefillStatus.Approved)
            {
                result.Message = "Chỉ có thể bỏ duyệt phiếu đang ở trạng thái đã duyệt";
                return result;
            }

            // Không cho bỏ duyệt phiếu đã chốt vào kỳ lương
            if (fuelRefill.IsPayrollLocked)
            {
                result.Message = "Phiếu đã được chốt vào kỳ lương, không thể bỏ duyệt";
                return result;
            }

            // Gỡ giao dịch đối soát (nếu có) để có thể được đối soát lại
            if (fuelRefill.FuelCardTransactionId.HasValue)
            {
                var transaction = await _transactionRepository.Query()
                    .FirstOrDefaultAsync(x => x.Id == fuelRefill.FuelCardTransactionId.Value && !x.IsDeleted);
                // The transaction is released only if it still points back at this slip; a
                // transaction that has been reconciled with a different slip is left alone.
                if (transaction != null && transaction.FuelRefillId == fuelRefill.Id)
                {
                    transaction.FuelRefillId = null;
                    transaction.IsReconciled = false;
                    transaction.UpdatedTime = DateTimeOffset.Now;
                    transaction.UpdatedBy = currentUser.UserId;
                    transaction.UpdatedByUserName = currentUser.UserName;
                    await _transactionRepository.UpdateAsync(transaction);
                }
                // The slip's link is always cleared, even when the transaction is missing or now
                // points at another slip, so a later approval starts with no stale reference.
                fuelRefill.FuelCardTransactionId = null;
            }

            // Unapprove does not recalculate the chain, so the ODO and quota figures stored on
            // this and later slips stay as they were at approval time.
            fuelRefill.Status = FuelRefillStatus.PendingApproval;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            result.Result = Result.Success;
            result.Message = "Đã bỏ duyệt, phiếu đổ dầu quay về trạng thái chờ duyệt";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }
        return result;
    }
}
