/*
 * Serves the driver app's truck and fuel-card endpoints: listing the caller's agency trucks,
 * checking a truck in and out, submitting, resubmitting and deleting fuel refills, searching
 * refill history, and looking up, receiving or returning a fuel card. Besides class-level
 * authentication, each action requires a role, mostly named after the action, while resubmit and
 * delete reuse the DriverFuelRefill role. Actions read the caller from the claims and reject a
 * UserId of zero or below (and, for writes, an empty user name) with 400. Agency-scoped actions
 * then fetch the caller's agency from IUserService before calling the truck service. No exceptions
 * are caught here, so service failures go to the framework pipeline.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.FuelCards;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.DriverApp
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DriverTruckController : ControllerBase
    {
        private readonly ITruckService _truckService;
        private readonly ITruckActivityService _truckActivityService;
        private readonly IUserService _userService;
        private readonly IFuelRefillService _fuelRefillService;
        private readonly IFuelCardService _fuelCardService;
        private readonly ITruckConditionService _truckConditionService;

        public DriverTruckController(ITruckService truckService,
            ITruckActivityService truckActivityService,
            IUserService userService,
            IFuelRefillService fuelRefillService,
            IFuelCardService fuelCardService,
            ITruckConditionService truckConditionService)
        {
            _truckService = truckService;
            _truckActivityService = truckActivityService;
            _userService = userService;
            _fuelRefillService = fuelRefillService;
            _fuelCardService = fuelCardService;
            _truckConditionService = truckConditionService;
        }

        [HttpGet("GetTrucksByAgency")]
        [Authorize(Roles = "DriverTruck.GetTrucksByAgency")]
        public async Task<IActionResult> GetTrucksByAgency()
        {
            var user = UserHelper.GetCurrentUser(User);
            // A UserId of zero or below is treated as no identified caller.
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            // The agency comes from the stored user record, not from the request, so the list is
            // scoped to the caller's agency; a value of zero or below means no agency is assigned.
            var userAgencyId = await _userService.GetAgencyIdByIdAsync(user.UserId);

            if (userAgencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }
            // Returns the agency's trucks from the truck service, whereas GetAvailableTrucks asks
            // the truck activity service for its available ones.
            var result = await _truckService.GetTruckByAgencyId(userAgencyId);
            return Ok(result);
        }

        [HttpGet("GetAvailableTrucks")]
        [Authorize(Roles = "DriverTruck.GetAvailableTrucks")]
        public async Task<IActionResult> GetAvailableTrucks()
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var userAgencyId = await _userService.GetAgencyIdByIdAsync(user.UserId);

            if (userAgencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }
            var result = await _truckActivityService.GetAvailableTrucks(userAgencyId);
            return Ok(result);
        }

        [HttpPost("CheckInTruck")]
        [Authorize(Roles = "DriverTruck.CheckInTruck")]
        public async Task<IActionResult> CheckInTruck([FromForm] TruckCheckInOutModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            // The audit fields are copied from the claims first and then checked on the model, so
            // a caller whose claims carry no user name is rejected as well as one with no id.
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            //Assign AgencyId from user profile
            var userAgencyId = await _userService.GetAgencyIdByIdAsync(user.UserId);
            if (userAgencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }

            // Overwrites any AgencyId sent in the form with the stored agency, so check-in is
            // recorded against the caller's own agency.
            model.AgencyId = userAgencyId;
            var result = await _truckActivityService.CheckInTruck(model);
            return Ok(result);
        }

        [HttpPost("CheckOutTruck")]
        [Authorize(Roles = "DriverTruck.CheckOutTruck")]
        public async Task<IActionResult> CheckOutTruck([FromForm] TruckCheckInOutModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = user.UserId;
            model.UpdatedByUserName = user.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            //Assign AgencyId from user profile
            var userAgencyId = await _userService.GetAgencyIdByIdAsync(user.UserId);
            if (userAgencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }

            model.AgencyId = userAgencyId;
            // Same order as check-in: stamp the audit fields, validate, replace AgencyId with the
            // stored agency, then call the activity service.
            var result = await _truckActivityService.CheckOutTruck(model);
            return Ok(result);
        }

        [HttpPost("DriverFuelRefill")]
        [Authorize(Roles = "DriverTruck.DriverFuelRefill")]
        public async Task<IActionResult> DriverFuelRefill([FromForm] DriverFuelRefillModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The model is passed as received and the whole user object goes with it; no fields
            // are stamped on the model here.
            var result = await _fuelRefillService.DriverFuelRefill(model, user);
            return Ok(result);
        }

        [HttpPut("ResubmitFuelRefill/{id}")]
        [Authorize(Roles = "DriverTruck.DriverFuelRefill")]
        public async Task<IActionResult> ResubmitFuelRefill(int id, [FromForm] DriverFuelRefillModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The refill id comes from the route and the new data from the form; the caller is
            // passed so the service can tie the resubmission to the driver.
            var result = await _fuelRefillService.ResubmitFuelRefill(model, id, user);
            return Ok(result);
        }

        [HttpDelete("DeleteFuelRefill/{id}")]
        [Authorize(Roles = "DriverTruck.DriverFuelRefill")]
        public async Task<IActionResult> DeleteFuelRefill(int id)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Only the id and the caller reach the service, which performs the driver-side
            // deletion.
            var result = await _fuelRefillService.DeleteFuelRefillByDriver(id, user);
            return Ok(result);
        }

        [HttpPost("SearchRefillHistory")]
        [Authorize(Roles = "DriverTruck.SearchRefillHistory")]
        public async Task<IActionResult> SearchRefillHistory([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The caller's UserId is passed separately from the paging parameters, so the history
            // search is keyed on the caller whatever param contains.
            var result = await _fuelRefillService.SearchByDriverAsync(user.UserId, param);
            return Ok(result);
        }

        [HttpGet("GetMyCurrentTruck")]
        [Authorize(Roles = "DriverTruck.GetMyCurrentTruck")]
        public async Task<IActionResult> GetMyCurrentTruck()
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The current truck is looked up by the caller's id only; no truck id is taken from
            // the request.
            var result = await _truckActivityService.GetCurrentUserTruck(user.UserId);
            return Ok(result);
        }

        [HttpGet("GetMyFuelCard")]
        [Authorize(Roles = "DriverTruck.GetMyFuelCard")]
        public async Task<IActionResult> GetMyFuelCard()
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _fuelCardService.GetMyFuelCardAsync(user.UserId);
            return Ok(result);
        }

        [HttpGet("GetCardByQrCode")]
        [Authorize(Roles = "DriverTruck.GetCardByQrCode")]
        public async Task<IActionResult> GetCardByQrCode([FromQuery] string qrCode)
        {
            // This lookup does not read the caller at all; the card is found by QR code alone, and
            // a null, empty or whitespace-only code is rejected before the service call.
            if (string.IsNullOrWhiteSpace(qrCode))
            {
                return BadRequest("Mã QR không được để trống");
            }

            var result = await _fuelCardService.GetByQrCodeAsync(qrCode);
            // A null result from the service becomes 404 rather than an empty 200.
            if (result == null)
            {
                return NotFound("Không tìm thấy thẻ với mã QR này");
            }

            return Ok(result);
        }

        [HttpPost("ConfirmReceiveFuelCard")]
        [Authorize(Roles = "DriverTruck.ConfirmReceiveFuelCard")]
        public async Task<IActionResult> ConfirmReceiveFuelCard([FromForm] ConfirmReceiveFuelCardModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // A null Notes value is passed on as an empty string, so the service always receives a
            // string.
            var result = await _fuelCardService.ConfirmReceiveFuelCardAsync(
                model.HandoverId,
                model.Files,
                model.Notes ?? "",
                user
            );
            return Ok(result);
        }

        [HttpPost("ReturnFuelCard")]
        [Authorize(Roles = "DriverTruck.ReturnFuelCard")]
        public async Task<IActionResult> ReturnFuelCard([FromForm] ReturnFuelCardModel model)
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0 || string.IsNullOrEmpty(user.UserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Same shape as ConfirmReceiveFuelCard, but the card is identified by FuelCardId
            // instead of a handover id.
            var result = await _fuelCardService.ReturnFuelCardAsync(
                model.FuelCardId,
                model.Files,
                model.Notes ?? "",
                user
            );
            return Ok(result);
        }

        [HttpGet("MyTruckCondition")]
        [Authorize(Roles = "DriverTruck.MyTruckCondition")]
        public async Task<IActionResult> MyTruckCondition()
        {
            var user = UserHelper.GetCurrentUser(User);
            if (user.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _truckConditionService.GetConditionForDriver(user.UserId);
            // A null result means the service has no condition to report for this driver, and it
            // is returned as 404 with a message instead of an empty body.
            if (result is null)
            {
                return NotFound("Bạn chưa nhận xe nào");
            }
            return Ok(result);
        }
    }
}
