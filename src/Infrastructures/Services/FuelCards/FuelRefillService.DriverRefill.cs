/*
 * Records a refill reported by the driver who is calling. It finds the truck currently assigned to
 * that driver and looks up the previous odometer reading for the refill time. If a fuel card is
 * given by QR code or by id, it checks that card. It then builds a FuelRefillModel and hands it to
 * Create in the same partial class. A failed check returns ValidateError with a message, and any
 * exception becomes Error.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards
{
    public partial class FuelRefillService : IFuelRefillService
    {
        // ==================== Driver Fuel Refill ====================

        public async Task<BaseResult> DriverFuelRefill(DriverFuelRefillModel model, CurrentUser currentUser)
        {
            // Every validation failure below returns early with this result, so Create is reached
            // only when all checks pass.
            var result = new BaseResult();
            try
            {
                // Find the truck assigned to the current driver
                var truck = await _truckRepository.Query()
                    .FirstOrDefaultAsync(t => t.CurrentDriverId == currentUser.UserId && !t.IsDeleted);
                // A driver with no undeleted truck assigned cannot record a refill, and this check
                // runs before any card lookup.
                if (truck == null)
                {
                    result.Result = Lada.Framework.DTO.Result.ValidateError;
                    result.Message = "Bạn chưa nhận xe nào. Vui lòng nhận xe trước khi đổ dầu.";
                    return result;
                }

                // Get previous ODO from last fuel refill
                var refillTime = model.RefillTime.ToLocalTime();
                var previousOdo = await ResolvePreviousOdoAsync(truck.Id, refillTime, 0);
                // A previousOdo of zero or less never sets the flag. For example, previous 120500
                // with current 120500 sets it, while previous 0 with current 100 does not.
                var odoReversed = previousOdo > 0 && model.CurrentOdo <= previousOdo;

                // If QR code provided, find fuel card by QR
                if (!string.IsNullOrWhiteSpace(model.QrCode))
                {
                    var card = await _fuelCardRepository.Query()
                        .FirstOrDefaultAsync(x => x.QrCode == model.QrCode && !x.IsDeleted);
                    if (card == null)
                    {
                        result.Result = Lada.Framework.DTO.Result.ValidateError;
                        result.Message = "Mã QR không hợp lệ";
                        return result;
                    }
                    if (card.Status == FuelCardStatus.Cancelled || card.Status == FuelCardStatus.Expired)
                    {
                        result.Result = Lada.Framework.DTO.Result.ValidateError;
                        result.Message = "Thẻ không khả dụng";
                        return result;
                    }
                    // The card found by QR code replaces any FuelCardId the client sent, so a QR
                    // code takes priority over an id.
                    model.FuelCardId = card.Id;
                }
                else if (model.FuelCardId.HasValue)
                {
                    // A card chosen by id must exist and must not be Cancelled or Expired, the
                    // same as a card found by QR code.
                    var card = await _fuelCardRepository.Query()
                        .FirstOrDefaultAsync(x => x.Id == model.FuelCardId.Value && !x.IsDeleted);
                    if (card == null)
                    {
                        result.Result = Lada.Framework.DTO.Result.ValidateError;
                        result.Message = "Không tìm thấy thẻ xăng dầu";
                        return result;
                    }
                    if (card.Status == FuelCardStatus.Cancelled || card.Status == FuelCardStatus.Expired)
                    {
                        result.Result = Lada.Framework.DTO.Result.ValidateError;
                        result.Message = "Thẻ không khả dụng";
                        return result;
                    }
                }

                // Build FuelRefillModel
                var fuelRefillModel = new FuelRefillModel
                {
                    TruckId = truck.Id,
                    DriverId = currentUser.UserId,
                    FuelCardId = model.FuelCardId,
                    FuelCardTransactionId = null,
                    CurrentOdo = model.CurrentOdo,
                    PreviousOdo = previousOdo,
                    Amount = model.Amount,
                    UnitPrice = model.UnitPrice,
                    PaymentMethod = model.PaymentMethod,
                    StationName = model.StationName,
                    StationAddress = model.StationAddress,
                    RefillTime = model.RefillTime,
                    Notes = model.Notes,
                    Files = model.Files,
                    MediaTypes = model.MediaTypes,
                };

                // The whole result is replaced by what Create returns, including its Result and
                // Message. The card transaction id is left null here.
                result = await Create(fuelRefillModel, currentUser);

                // A non-increasing odometer never blocks the save. It only appends a warning to an
                // already successful message.
                if (result.Result == Lada.Framework.DTO.Result.Successed && odoReversed)
                {
                    result.Message += $" (Lưu ý: ODO hiện tại {model.CurrentOdo} không lớn hơn ODO lần đổ trước {previousOdo}, vui lòng kiểm tra lại)";
                }
            }
            catch (Exception ex)
            {
                // This catches exceptions from the truck, odometer and card queries as well as
                // from Create, and passes the exception text back in the message.
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = "Lỗi: " + ex.Message;
            }
            return result;
        }
    }
}
