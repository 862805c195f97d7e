/*
 * Lets the driver who owns a fuel refill record resend it after a rejection or soft-delete it, as
 * part of the FuelRefillService partial class. Both methods load the non-deleted record by id,
 * check its status and whether the caller is its driver, save the change through the repository,
 * and then call RecalculateChainFromAsync for the truck from a chosen refill time. Every outcome
 * returns a BaseResult: refusals and caught exceptions only set a message, and only a completed
 * path sets Result to Success.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService : IFuelRefillService
{
    /// <summary>
    /// Checks run in order: the record exists, its status is Rejected, the caller is its driver,
    /// and its truck is loaded. The first failed check returns with its message before any field is
    /// changed.
    /// </summary>
    public async Task<BaseResult> ResubmitFuelRefill(Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks.DriverFuelRefillModel model, int fuelRefillId, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .Include(x => x.Truck)
                .FirstOrDefaultAsync(x => x.Id == fuelRefillId && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy phiếu đổ dầu";
                return result;
            }

            if (fuelRefill.Status != FuelRefillStatus.Rejected)
            {
                result.Message = "Chỉ có thể gửi lại phiếu đã bị từ chối";
                return result;
            }

            if (fuelRefill.DriverId != currentUser.UserId)
            {
                result.Message = "Bạn không có quyền chỉnh sửa phiếu này";
                return result;
            }

            var truck = fuelRefill.Truck;
            if (truck == null)
            {
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // The old time is kept before it is overwritten, so the recalculation below can start
            // from whichever time is earlier.
            var resubmitOldRefillTime = fuelRefill.RefillTime;
            // Converted to server local time before it is stored and used as the lookup time for
            // the previous odometer.
            var resubmitRefillTime = model.RefillTime.ToLocalTime();
            // Liters are derived from money, e.g. Amount 500000 at UnitPrice 20000 gives 25.
            var resubmitActualLiters = model.Amount / model.UnitPrice;
            // The quota is copied from the truck's current value, not kept from the first
            // submission.
            var resubmitFuelQuotaPer100Km = truck.FuelQuotaPer100Km;

            fuelRefill.FuelCardId = model.FuelCardId;
            fuelRefill.CurrentOdo = model.CurrentOdo;
            fuelRefill.Amount = model.Amount;
            fuelRefill.UnitPrice = model.UnitPrice;
            fuelRefill.ActualLiters = resubmitActualLiters;
            fuelRefill.FuelQuotaPer100Km = resubmitFuelQuotaPer100Km;
            fuelRefill.PaymentMethod = model.PaymentMethod;
            fuelRefill.StationName = model.StationName;
            fuelRefill.StationAddress = model.StationAddress;
            fuelRefill.RefillTime = resubmitRefillTime;
            fuelRefill.Notes = model.Notes;
            // Resubmission puts the record back into approval and records the driver as the last
            // editor.
            fuelRefill.Status = FuelRefillStatus.PendingApproval;
            fuelRefill.RejectReason = null; // Clear rejection reason
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;

            // Runs after RefillTime is updated, so the previous odometer is looked up for the new
            // time; the record's own id is passed as well.
            var resubmitPreviousOdo = await ResolvePreviousOdoAsync(fuelRefill.TruckId, resubmitRefillTime, fuelRefill.Id);
            ApplyOdoDerivedValues(fuelRefill, resubmitPreviousOdo);

            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // Moving a refill from 10:00 to 08:00, or from 08:00 to 10:00, starts the
            // recalculation at 08:00 either way.
            var resubmitFromTime = resubmitOldRefillTime < resubmitRefillTime ? resubmitOldRefillTime : resubmitRefillTime;
            await RecalculateChainFromAsync(fuelRefill.TruckId, resubmitFromTime, currentUser);

            result.Result = Result.Success;
            result.Message = "Đã gửi lại phiếu đổ dầu, chờ duyệt";
        }
        catch (Exception ex)
        {
            // Exceptions, including any from the save or the recalculation, become a message, and
            // Result stays unset.
            result.Message = "Lỗi: " + ex.Message;

        }
        return result;
    }

    /// <summary>
    /// Any record the caller drives can be removed unless it is Approved, so rejected and pending
    /// ones qualify; the status check comes before the ownership check.
    /// </summary>
    public async Task<BaseResult> DeleteFuelRefillByDriver(int id, CurrentUser currentUser)
    {
        var result = new BaseResult();
        try
        {
            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy phiếu đổ dầu";
                return result;
            }

            if (fuelRefill.Status == FuelRefillStatus.Approved)
            {
                result.Message = "Không thể xóa phiếu đã được duyệt";
                return result;
            }

            if (fuelRefill.DriverId != currentUser.UserId)
            {
                result.Message = "Bạn không có quyền xóa phiếu này";
                return result;
            }

            // Kept as the starting point for recalculating the truck's chain once the record is
            // marked deleted.
            var truckId = fuelRefill.TruckId;
            var refillTime = fuelRefill.RefillTime;

            // Soft delete: the row stays, and the !IsDeleted filter used by the lookups here
            // excludes it afterwards.
            fuelRefill.IsDeleted = true;
            fuelRefill.UpdatedTime = DateTimeOffset.Now;
            fuelRefill.UpdatedBy = currentUser.UserId;
            fuelRefill.UpdatedByUserName = currentUser.UserName;

            await _fuelRefillRepository.UpdateAsync(fuelRefill);
            await RecalculateChainFromAsync(truckId, refillTime, currentUser);

            result.Result = Result.Success;
            result.Message = "Đã xóa phiếu đổ dầu";
        }
        catch (Exception ex)
        {
            result.Message = "Lỗi: " + ex.Message;
        }
        return result;
    }
}
