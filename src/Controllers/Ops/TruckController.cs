/*
 * Serves the truck HTTP API. It covers truck records and media, check-in, check-out and
 * fuel-refill activities, catalogs of specification and maintenance attributes, and maintenance
 * records with their links. Every action needs an authenticated caller, plus a role named after
 * the action; most actions delegate to ITruckService or ITruckActivityService and wrap the result
 * in 200 OK. The caller's identity always comes from the token through UserHelper.GetCurrentUser.
 * Agency limits are applied in one of three ways: a single agency id looked up from the user
 * service, that agency plus its descendants, or a scope object from the resolver for the
 * maintenance endpoints.
 */
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;
using Soldevel.BackEnd.Infrastructures.DTO.Models;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Ops
{
    /// <summary>
    /// The [controller] token resolves to "api/Truck", and each action's template is appended to
    /// it. Because of [ApiController], complex parameters with no source attribute, such as
    /// SmartTableParam or KeyModels&lt;int&gt;, bind from the request body. Invalid model state is
    /// answered with 400 before the action runs.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class TruckController : ControllerBase
    {
        /// <summary>
        /// These dependencies are injected once by the constructor and only read afterwards, so the
        /// controller keeps no per-request state of its own.
        /// </summary>
        private readonly ITruckService _truckService;
        private readonly ITruckAssetService _truckAssetService;
        private readonly ITruckActivityService _truckActivityService;
        private readonly IUserService _userService;
        /// <summary>
        /// Only GetLastRefillOdo uses this repository, reading the truck entity directly instead of
        /// going through ITruckService.
        /// </summary>
        private readonly IRepository<Lada.Framework.Data.Domains.Trucks.Truck> _truckRepository;
        private readonly IAgencyService _agencyService;
        /// <summary>
        /// Produces the scope object that every maintenance-record endpoint passes to the service
        /// together with its request model.
        /// </summary>
        private readonly IMaintenanceAgencyScopeResolver _scopeResolver;

        public TruckController(ITruckService truckService, ITruckAssetService truckAssetService, ITruckActivityService truckActivityService, IUserService userService, IRepository<Lada.Framework.Data.Domains.Trucks.Truck> truckRepository, IAgencyService agencyService, IMaintenanceAgencyScopeResolver scopeResolver)
        {
            _truckService = truckService;
            _truckAssetService = truckAssetService;
            _truckActivityService = truckActivityService;
            _userService = userService;
            _truckRepository = truckRepository;
            _agencyService = agencyService;
            _scopeResolver = scopeResolver;
        }

        // Helper method để lấy current user và agencyId từ JWT
        // Trả về đơn vị của người dùng cùng toàn bộ đơn vị con, null nếu không thuộc đơn vị nào
        private async Task<List<int>?> GetCurrentAgencyHierarchyAsync()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The agency is looked up in the user store on each call rather than read from the
            // token. A value of 0 or below means the user belongs to no agency, and the method
            // then returns null rather than an empty list.
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);

            if (agencyId > 0)
            {
                return await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            }

            return null;
        }

        [HttpGet("GetAvailableTrucks")]
        [Authorize(Roles = "Truck.GetAvailableTrucks")]
        public async Task<IActionResult> GetAvailableTrucks()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // A non-positive id means the token gave no usable user, so the request is refused
            // before any lookup.
            if (currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // The trucks listed are limited to this single agency; descendant agencies are not
            // added here, unlike in TruckSearch.
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (agencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }

            var result = await _truckActivityService.GetAvailableTrucks(agencyId);
            return Ok(result);
        }

        [HttpPost("CheckInTruck")]
        [Authorize(Roles = "Truck.CheckInTruck")]
        public async Task<IActionResult> CheckInTruck([FromForm] TruckCheckInOutModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // The audit fields are overwritten from the token, so any UpdatedBy or
            // UpdatedByUserName sent in the form is discarded. The check that follows therefore
            // validates the token's values, not the client's.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (agencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }
            // AgencyId is also taken from the server lookup, replacing whatever the form carried,
            // so the activity is recorded against the caller's own agency.
            model.AgencyId = agencyId;

            var result = await _truckActivityService.CheckInTruck(model);
            return Ok(result);
        }

        [HttpPost("CheckOutTruck")]
        [Authorize(Roles = "Truck.CheckOutTruck")]
        public async Task<IActionResult> CheckOutTruck([FromForm] TruckCheckInOutModel model)
        {
            // Mirrors CheckInTruck step for step; when changing the identity or agency checks,
            // keep both actions and FuelRefillTruck in line.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (agencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }
            model.AgencyId = agencyId;

            var result = await _truckActivityService.CheckOutTruck(model);
            return Ok(result);
        }


        /// <summary>
        /// Unlike the activity endpoints, nothing from the token is written into the model here
        /// before it reaches the service.
        /// </summary>
        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "Truck.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromForm(Name = "")] TruckModel model)
        {
            // The form's fields bind by their own names: the truck's "Model" field must not be
            // taken for the "model" parameter's prefix, which would leave every other field unbound.
            var result = await _truckService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpPost("GetTruckByIds")]
        [Authorize(Roles = "Truck.GetTruckByIds")]
        public async Task<IActionResult> GetTruckByIds(KeyModels<int> ids)
        {
            // The id list is read from the request body, and the result carries no agency filter
            // from this controller.
            var result = await _truckService.GetByIds(ids);
            return Ok(result);
        }

        [HttpGet("GetById")]
        [Authorize(Roles = "Truck.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            var result = await _truckService.GetById(id);
            return Ok(result);
        }

        /// <summary>
        /// Reuses the Truck.GetById role, so any caller allowed to read a truck may also read its
        /// media.
        /// </summary>
        [HttpGet("GetTruckMedia")]
        [Authorize(Roles = "Truck.GetById")]
        public async Task<IActionResult> GetTruckMedia(int truckId)
        {
            var result = await _truckService.GetTruckMediaAsync(truckId);
            return Ok(result);
        }

        [HttpGet("GetTruckByAgencyId")]
        [Authorize(Roles = "Truck.GetTruckByAgencyId")]
        public async Task<IActionResult> GetTruckByAgencyId(int id)
        {
            // The agency id comes from the query string as given; it is not compared with the
            // caller's own agency.
            var result = await _truckService.GetTruckByAgencyId(id);
            return Ok(result);
        }

        [HttpPost("TruckSearch")]
        [Authorize(Roles = "Truck.TruckSearch")]
        public async Task<IActionResult> TruckSearch(SmartTableParam model)
        {
            // For a user with no agency this list is null, and it is passed on unchanged, so the
            // service's handling of null decides what such a user sees.
            var agencyIds = await GetCurrentAgencyHierarchyAsync();
            var result = await _truckService.Search(model, agencyIds);
            return Ok(result);
        }

        /// <summary>
        /// Shares the Truck.TruckSearch role. It returns the list itself, which is serialized with
        /// status 200, and an omitted keyword binds as an empty string. No agency list is passed
        /// here.
        /// </summary>
        [HttpGet("SugTruck")]
        [Authorize(Roles = "Truck.TruckSearch")]
        public async Task<List<TruckOptionItem>> SugTruck(string keyword = "")
        {
            var result = await _truckService.SugTruck(keyword);
            return result;
        }


        [HttpPost("TruckDelete")]
        [Authorize(Roles = "Truck.TruckDelete")]
        public async Task<IActionResult> TruckDelete([FromQuery]int id)
        {
            // Although the verb is POST, the id is read from the query string; a missing id binds
            // as 0.
            var result = await _truckService.Delete(id);
            return Ok(result);
        }

        /// <summary>
        /// The route segment binds to truckId by name; a non-numeric segment fails binding and is
        /// answered with 400 by the ApiController behaviour.
        /// </summary>
        [HttpGet("GetActivityHistory/{truckId}")]
        [Authorize(Roles = "Truck.GetTruckActivityHistory")]
        public async Task<IActionResult> GetTruckActivityHistory(int truckId)
        {
            var result = await _truckService.GetTruckActivityHistory(truckId);
            return Ok(result);
        }

        [HttpGet("TruckSpecGetAll")]
        [Authorize(Roles = "Truck.TruckSpecGetAll")]
        public async Task<IActionResult> TruckSpecGetAll(int truckId)
        {
            // The service receives a model carrying only TruckId as its filter; without a query
            // value, truckId is 0.
            TruckSpecificationModel model = new TruckSpecificationModel() { TruckId = truckId };
            var result = await _truckService.TruckSpecGetAll(model);
            return Ok(result);
        }

        [HttpPost("TruckSpecCreateOrUpdate")]
        [Authorize(Roles = "Truck.TruckSpecCreateOrUpdate")]
        public async Task<IActionResult> TruckSpecCreateOrUpdate(TruckSpecificationModel model)
        {
            // The specification model is read from the JSON body and passed through unchanged,
            // with no audit or agency fields set here.
            var result = await _truckService.TruckSpecCreateOrUpdate(model);
            return Ok(result);
        }

        [HttpPost("TruckSpecDelete")]
        [Authorize(Roles = "Truck.TruckSpecDelete")]
        public async Task<IActionResult> TruckSpecDelete(TruckSpecificationModel model)
        {
            var result = await _truckService.TruckSpecDelete(model);
            return Ok(result);
        }



        /// <summary>
        /// The specification-attribute catalog has its own search, list, save and delete actions.
        /// None of them apply agency or scope limits in this controller.
        /// </summary>
        [HttpPost("TruckSpecAttrSearch")]
        [Authorize(Roles = "Truck.TruckSpecAttrSearch")]
        public async Task<IActionResult> TruckSpecAttrSearch(SmartTableParam model)
        {
            var result = await _truckService.TruckSpecAttrSearch(model);
            return Ok(result);
        }

        [HttpGet("TruckSpecAttrGetAll")]
        [Authorize(Roles = "Truck.TruckSpecAttrGetAll")]
        public async Task<IActionResult> TruckSpecAttrGetAll()
        {
            
            var result = await _truckService.TruckSpecAttrGetAll();
            return Ok(result);
        }

        [HttpPost("TruckSpecAttrCreateOrUpdate")]
        [Authorize(Roles = "Truck.TruckSpecAttrCreateOrUpdate")]
        public async Task<IActionResult> TruckSpecAttrCreateOrUpdate(TruckSpecAttributeModel model)
        {
            var result = await _truckService.TruckSpecAttrCreateOrUpdate(model);
            return Ok(result);
        }


        [HttpPost("TruckSpecAttrDelete")]
        [Authorize(Roles = "Truck.TruckSpecAttrDelete")]
        public async Task<IActionResult> TruckSpecAttrDelete(TruckSpecAttributeModel model)
        {
            var result = await _truckService.TruckSpecAttrDelete(model);
            return Ok(result);
        }

        /// <summary>
        /// The maintenance-attribute actions follow the same shape as the specification-attribute
        /// actions above, each with its own role.
        /// </summary>
        [HttpPost("TruckMaintAttrSearch")]
        [Authorize(Roles = "Truck.TruckMaintAttrSearch")]
        public async Task<IActionResult> TruckMaintAttrSearch(SmartTableParam model)
        {
            var result = await _truckService.TruckMaintAttrSearch(model);
            return Ok(result);
        }

        [HttpGet("TruckMaintAttrGetAll")]
        [Authorize(Roles = "Truck.TruckMaintAttrGetAll")]
        public async Task<IActionResult> TruckMaintAttrGetAll()
        {
            
            var result = await _truckService.TruckMaintAttrGetAll();
            return Ok(result);
        }

        [HttpPost("TruckMaintAttrCreateOrUpdate")]
        [Authorize(Roles = "Truck.TruckMaintAttrCreateOrUpdate")]
        public async Task<IActionResult> TruckMaintAttrCreateOrUpdate(TruckMaintAttributeModel model)
        {
            var result = await _truckService.TruckMaintAttrCreateOrUpdate(model);
            return Ok(result);
        }


        [HttpPost("TruckMaintAttrDelete")]
        [Authorize(Roles = "Truck.TruckMaintAttrDelete")]
        public async Task<IActionResult> TruckMaintAttrDelete(TruckMaintAttributeModel model)
        {
            var result = await _truckService.TruckMaintAttrDelete(model);
            return Ok(result);
        }

        [HttpGet("TruckMaintLinkGetAll")]
        [Authorize(Roles = "Truck.TruckMaintLinkGetAll")]
        public async Task<IActionResult> TruckMaintLinkGetAll(int truckMaintId)
        {
            // The scope is resolved on every request from the token's user id and handed to the
            // service, which receives it separately from the request model.
            var scope = await _scopeResolver.ResolveAsync(UserHelper.GetCurrentUser(User).UserId);
            // As in TruckSpecGetAll, the model acts only as a filter holding the maintenance id.
            var model = new TruckMaintLinkModel() { TruckMaintenanceId = truckMaintId };
            var result = await _truckService.TruckMaintLinkGetAll(model, scope);
            return Ok(result);
        }

        [HttpPost("TruckMaintSearch")]
        [Authorize(Roles = "Truck.TruckMaintSearch")]
        public async Task<IActionResult> TruckMaintSearch(SmartTableParam model)
        {
            // The table parameters come from the body; the resolved scope travels beside them
            // rather than inside them.
            var scope = await _scopeResolver.ResolveAsync(UserHelper.GetCurrentUser(User).UserId);
            var result = await _truckService.TruckMaintSearch(model, scope);
            return Ok(result);
        }
        [HttpPost("TruckMaintByIds")]
        [Authorize(Roles = "Truck.TruckMaintByIds")]
        public async Task<IActionResult> TruckMaintByIds(KeyModels<int> model)
        {
            // The ids and the scope go together to the service, so which records come back depends
            // on both.
            var scope = await _scopeResolver.ResolveAsync(UserHelper.GetCurrentUser(User).UserId);
            var result = await _truckService.TruckMaintByIds(model, scope);
            return Ok(result);
        }

        [HttpPost("TruckMaintCreateOrUpdate")]
        [Authorize(Roles = "Truck.TruckMaintCreateOrUpdate")]
        public async Task<IActionResult> TruckMaintCreateOrUpdate(TruckMaintenanceModel model)
        {
            // Failures here are reported as 200 with Result set to Error rather than as
            // BadRequest, so clients must read the Result field instead of the status code.
            var result = new BaseResult();
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                // The message includes the id and name read from the token, for example "0 - "
                // when the token has no user.
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName} ";
            }
            else
            {
                // The scope is resolved only after the identity check passes, so an unidentified
                // caller never reaches the resolver or the service.
                var scope = await _scopeResolver.ResolveAsync(currentUser.UserId);
                result = await _truckService.TruckMaintCreateOrUpdate(model, scope);
            }
            return Ok(result);
        }

        [HttpPost("TruckMaintDelete")]
        [Authorize(Roles = "Truck.TruckMaintDelete")]
        public async Task<IActionResult> TruckMaintDelete(TruckMaintDeleteModel model)
        {
            var result = new BaseResult();
            var currentUser = UserHelper.GetCurrentUser(User);

            // Identity is checked against the token directly, because the incoming delete model
            // supplies nothing but the id used below.
            if (currentUser.UserId <= 0 || string.IsNullOrEmpty(currentUser.UserName))
            {
                result.Result = Lada.Framework.DTO.Result.Error;
                result.Message = $"Không xác định được người dùng {currentUser.UserId} - {currentUser.UserName} ";
                return Ok(result);
            }

            // NOTE(Scope): dựng param nội bộ từ JWT — không copy Updated* từ request. Rồi check scope.
            var param = new TruckMaintenanceModel()
            {
                Id = model.Id,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            };
            // The service receives both the rebuilt param and the caller's scope; the delete
            // result is returned unchanged inside 200 OK.
            var scope = await _scopeResolver.ResolveAsync(currentUser.UserId);
            result = await _truckService.TruckMaintDelete(param, scope);
            return Ok(result);
        }

        // API trả danh sách xe by trung tâm
        [HttpGet("GetTrucksByAgency")]
        [Authorize(Roles = "Truck.GetTrucksByAgency")]
        public async Task<IActionResult> GetTrucksByAgency()
        {
            var agencyIds = await GetCurrentAgencyHierarchyAsync();
            // Both a null list, when the user has no agency, and an empty list are refused with
            // the same message.
            if (agencyIds == null || !agencyIds.Any())
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }

            // The list holds the user's agency and its descendants, so trucks of child agencies
            // are included.
            var result = await _truckService.GetTruckByAgencyIds(agencyIds);
            return Ok(result);
        }

        // API đổ nhiên liệu cho xe
        [HttpPost("FuelRefillTruck")]
        [Authorize(Roles = "Truck.FuelRefillTruck")]
        public async Task<IActionResult> FuelRefillTruck([FromForm] TruckFuelRefillModel model)
        {
            // Follows the same stamping and agency steps as CheckInTruck before handing the refill
            // to the activity service.
            var currentUser = UserHelper.GetCurrentUser(User);
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return BadRequest("Không xác định được người dùng");
            }

            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            if (agencyId <= 0)
            {
                return BadRequest("Người dùng không thuộc đơn vị nào");
            }
            // The refill is recorded against the agency found in the user store, not against any
            // agency sent in the form.
            model.AgencyId = agencyId;

            var result = await _truckActivityService.FuelRefillTruck(model);
            return Ok(result);
        }

        // API lấy danh sách hoạt động của xe theo nhiều IDs (batch)
        [HttpPost("GetTruckActivityByIds")]
        [Authorize(Roles = "Truck.GetTruckActivityByIds")]
        public async Task<IActionResult> GetTruckActivityByIds(KeyModels<int> ids)
        {
            // The ids come from the body and go straight to the activity service with no agency or
            // scope argument.
            var result = await _truckActivityService.GetByIds(ids);
            return Ok(result);
        }

        // API cập nhật LastRefillOdo cho xe
        [HttpPost("UpdateLastRefillOdo")]
        [Authorize(Roles = "Truck.UpdateLastRefillOdo")]
        public async Task<IActionResult> UpdateLastRefillOdo([FromQuery] int truckId, [FromQuery] int odoValue)
        {
            // Both values come from the query string; if either is omitted it binds as 0 and is
            // passed on as such.
            var result = await _truckService.UpdateLastRefillOdo(truckId, odoValue);
            return Ok(result);
        }

        // API lấy LastRefillOdo của xe theo truckId
        [HttpGet("GetLastRefillOdo")]
        [Authorize(Roles = "Truck.GetLastRefillOdo")]
        public async Task<IActionResult> GetLastRefillOdo([FromQuery] int truckId)
        {
            // Ids of 0 or below are refused before any database read.
            if (truckId <= 0)
            {
                return BadRequest("ID xe tải không hợp lệ");
            }

            // The entity is read straight from the repository, so no service-level mapping or
            // filtering applies to this response.
            var truck = await _truckRepository.GetByIdAsync(truckId);
            if (truck == null)
            {
                return NotFound("Không tìm thấy xe tải");
            }

            // An anonymous object is returned with exactly these three names. For example, truck
            // 12 yields an object with truckId 12, its license plate and its stored last refill
            // odometer value.
            return Ok(new
            {
                truckId = truck.Id,
                licensePlate = truck.LicensePlate,
                lastRefillOdo = truck.LastRefillOdo
            });
        }

    }
}
