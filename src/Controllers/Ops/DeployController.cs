/*
 * Serves the HTTP endpoints that dispatch orders for pickup, delivery and transit work, each one a
 * thin layer over the deploy service. Most actions first read the caller from the request
 * principal and reject a missing user or a non-positive id with a 400. They then map the user to
 * an agency through the user service. Listing actions fix the order-status, physical-status and
 * address-type filters for their stage, and either pass them to the service or write them into the
 * smart-table search predicate; for order lists they widen the agency to its descendants.
 * Assignment actions stamp the caller's id and name onto the model before handing it on, while the
 * deployType-driven actions near the end leave the stage filters to the service.
 */
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Business;
using Soldevel.BackEnd.Infrastructures.Services.Business;
using Soldevel.BackEnd.Infrastructures.Services.Categories;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Controllers.Ops
{
    /// <summary>
    /// Routes resolve to api/Deploy/ plus the action template. The class-level Authorize demands an
    /// authenticated caller for every action, and each action's Roles attribute adds a role
    /// requirement on top, so both checks must pass.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class DeployController : ControllerBase
    {
        private readonly IDeployService _deployService;
        /// <summary>
        /// Maps a user id to the agency that scopes the location, order and monitor queries below.
        /// </summary>
        private readonly IUserService _userService;
        private readonly IAgencyService _agencyService;
        /// <summary>
        /// Used only by Assign, to look up the caller's roles at run time when the attribute's role
        /// is not enough on its own.
        /// </summary>
        private readonly IUserRoleResolver _roleResolver;
        /// <summary>
        /// All four services come from dependency injection. The agency service is used only to
        /// expand an agency into itself plus its descendants.
        /// </summary>
        public DeployController(IDeployService deployService, IUserService userService, IAgencyService agencyService, IUserRoleResolver roleResolver)
        {
            _deployService = deployService;
            _userService = userService;
            _agencyService = agencyService;
            _roleResolver = roleResolver;
        }

        [HttpGet("GetDeployLocations")]
        [Authorize(Roles = "Deploy.GetDeployLocations")]
        public async Task<IActionResult> GetDeployLocations()
        {
            // Unlike the other location actions, this one reads no user and passes no agency id,
            // so this controller does not narrow the result to the caller's agency. It also passes
            // a single physical status rather than a list, which selects a different service
            // overload.
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Waiting,
                Lada.Framework.Data.Enums.OrderStatus.Confirm,
            };
            var orderPhysicalStatuses = Lada.Framework.Data.Enums.OrderPhysicalStatus.Pending;
            var addressType = Lada.Framework.Data.Enums.AddressType.Pickup;
            var result = await _deployService.GetDeployLocations(orderStatuses, orderPhysicalStatuses, addressType);
            return Ok(result);
        }

        [HttpGet("GetDeliveryLocations")]
        [Authorize(Roles = "Deploy.GetDeliveryLocations")]
        public async Task<IActionResult> GetDeliveryLocations()
        {
            // A null user or an id of zero or less both count as no user. The check runs before
            // the agency lookup, so that lookup is never asked about such an id.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            // Only the caller's own agency id reaches the service here. The matching order list
            // expands it to descendants, so a location list and its order list can cover different
            // sets of agencies.
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // Delivery stage: orders that are Completed or Returned and physically Arrived,
            // located by their delivery address. The transit actions use the same three values.
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Completed,
                Lada.Framework.Data.Enums.OrderStatus.Returned,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Arrived
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Delivery;
            var deployLocations = await _deployService.GetDeployLocations(orderStatuses, orderPhysicalStatuses, addressType, agencyId);
            return Ok(deployLocations);
        }

        [HttpPost("GetDeliveryOrders")]
        [Authorize(Roles = "Deploy.GetDeliveryOrders")]
        public async Task<IActionResult> GetDeliveryOrders(SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // For an agency 5 with children 7 and 9, deploymentAgencyIds is [5, 7, 9], and that
            // whole list is placed under CurrentAgencyIds below.
            var deploymentAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Completed,
                Lada.Framework.Data.Enums.OrderStatus.Returned,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Arrived
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Delivery;
            // These writes run after model binding and replace any client-sent value under the
            // same key, so the request cannot change the stage or agency filter; other predicate
            // keys and paging pass through as sent. The body must include Search with a
            // PredicateObject, since both are written to directly.
            param.Search.PredicateObject["OrderStatus"] = new JArray(orderStatuses);
            param.Search.PredicateObject["OrderPhysicalStatuses"] = new JArray(orderPhysicalStatuses);
            param.Search.PredicateObject["AddressType"] = new JValue(addressType);
            // Delivery and transit lists filter on the order's current agency, while
            // GetPickupOrders uses PickupAgencyIds instead.
            param.Search.PredicateObject["CurrentAgencyIds"] = new JArray(deploymentAgencyIds);
            var result = await _deployService.GetDeployOrders(param);
            return Ok(result);
        }

        [HttpPost("AssignDelivery")]
        [Authorize(Roles = "Deploy.AssignDelivery")]
        public async Task<IActionResult> AssignDelivery(AssignModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Only null is rejected here; the id and name checks run after stamping, so they test
            // the values taken from the principal rather than anything in the request body.
            if (currentUser == null)
                return BadRequest("Không xác định được người dùng");
            // Overwrites any UpdatedBy and UpdatedByUserName sent in the body with the caller's
            // identity, so the service receives the authenticated user.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
                return BadRequest("Không xác định được người dùng");
            var result = await _deployService.AssignDelivery(model);
            return Ok(result);
        }

        [HttpGet("GetPickupLocations")]
        [Authorize(Roles = "Deploy.GetPickupLocations")]
        public async Task<IActionResult> GetPickupLocations()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // Pickup stage: Waiting or Confirm orders still physically Pending, located by their
            // pickup address. These are the same values GetDeployLocations uses, but here they are
            // scoped to the caller's agency.
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Waiting,
                Lada.Framework.Data.Enums.OrderStatus.Confirm,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Pending
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Pickup;
            var deployLocations = await _deployService.GetDeployLocations(orderStatuses, orderPhysicalStatuses, addressType, agencyId);
            return Ok(deployLocations);
        }

        [HttpPost("GetPickupOrders")]
        [Authorize(Roles = "Deploy.GetPickupOrders")]
        public async Task<IActionResult> GetPickupOrders(SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var deploymentAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Waiting,
                Lada.Framework.Data.Enums.OrderStatus.Confirm,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Pending
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Pickup;
            // Same overwrite rule as the delivery list, with the pickup-stage statuses and address
            // type.
            param.Search.PredicateObject["OrderStatus"] = new JArray(orderStatuses);
            param.Search.PredicateObject["OrderPhysicalStatuses"] = new JArray(orderPhysicalStatuses);
            param.Search.PredicateObject["AddressType"] = new JValue(addressType);
            // For the same agency 5 with children 7 and 9, PickupAgencyIds becomes [5, 7, 9].
            param.Search.PredicateObject["PickupAgencyIds"] = new JArray(deploymentAgencyIds);
            var result = await _deployService.GetDeployOrders(param);
            return Ok(result);
        }

        [HttpPost("AssignPickup")]
        [Authorize(Roles = "Deploy.AssignPickup")]
        public async Task<IActionResult> AssignPickup(AssignModel model)
        {
            // Same stamping and validation as AssignDelivery; only the service method called at
            // the end differs.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
                return BadRequest("Không xác định được người dùng");
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
                return BadRequest("Không xác định được người dùng");
            var result = await _deployService.AssignPickup(model);
            return Ok(result);
        }

        [HttpPost("UnAssignPickup")]
        [Authorize(Roles = "Deploy.UnAssignPickup")]
        public async Task<IActionResult> UnAssignPickup(AssignModel model)
        {
            // Unassignment goes through the same identity stamping, so the service receives who
            // asked for the removal.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
                return BadRequest("Không xác định được người dùng");
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
                return BadRequest("Không xác định được người dùng");
            var result = await _deployService.UnAssignPickup(model);
            return Ok(result);
        }

        [HttpGet("GetTransitLocations")]
        [Authorize(Roles = "Deploy.GetTransitLocations")]
        public async Task<IActionResult> GetTransitLocations()
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // These are the same filters as GetDeliveryLocations, so for a given user both actions
            // send an identical request to the service.
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Completed,
                Lada.Framework.Data.Enums.OrderStatus.Returned,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Arrived
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Delivery;
            var deployLocations = await _deployService.GetDeployLocations(orderStatuses, orderPhysicalStatuses, addressType, agencyId);
            return Ok(deployLocations);
        }

        [HttpPost("GetTransitOrders")]
        [Authorize(Roles = "Deploy.GetTransitOrders")]
        public async Task<IActionResult> GetTransitOrders(SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var deploymentAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            var orderStatuses = new List<Lada.Framework.Data.Enums.OrderStatus>
            {
                Lada.Framework.Data.Enums.OrderStatus.Completed,
                Lada.Framework.Data.Enums.OrderStatus.Returned,
            };
            var orderPhysicalStatuses = new List<Lada.Framework.Data.Enums.OrderPhysicalStatus>
            {
                Lada.Framework.Data.Enums.OrderPhysicalStatus.Arrived
            };
            var addressType = Lada.Framework.Data.Enums.AddressType.Delivery;
            param.Search.PredicateObject["OrderStatus"] = new JArray(orderStatuses);
            param.Search.PredicateObject["OrderPhysicalStatuses"] = new JArray(orderPhysicalStatuses);
            param.Search.PredicateObject["AddressType"] = new JValue(addressType);
            param.Search.PredicateObject["CurrentAgencyIds"] = new JArray(deploymentAgencyIds);
            // This is the only predicate key that sets the transit list apart from the delivery
            // list. For agency 5 with children 7 and 9, CurrentAgencyIds is [5, 7, 9] and
            // ExcludeDeliveryAgencyIds is [5], the caller's own agency alone.
            param.Search.PredicateObject["ExcludeDeliveryAgencyIds"] = new JArray(agencyId);
            var result = await _deployService.GetDeployOrders(param);
            return Ok(result);
        }

        [HttpPost("AssignTransit")]
        [Authorize(Roles = "Deploy.AssignTransit")]
        public async Task<IActionResult> AssignTransit(AssignModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
                return BadRequest("Không xác định được người dùng");
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
                return BadRequest("Không xác định được người dùng");
            var result = await _deployService.AssignTransit(model);
            return Ok(result);
        }

        [HttpGet("GetDeployMonitor")]
        [Authorize(Roles = "Deploy.GetDeployMonitor")]
        public async Task<IActionResult> GetDeployMonitor(int pageNumber = 1, int pageSize = 10)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var currentAgencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            // The monitor is scoped to the caller's own agency id only, with no expansion to
            // descendants.
            var deployMonitor = await _deployService.GetDeployMonitor(pageNumber, pageSize, currentAgencyId);
            return Ok(deployMonitor);
        }

        [HttpPost("GetDeployDetail")]
        [Authorize(Roles = "Deploy.GetDeployDetail")]
        public async Task<IActionResult> GetDeployDetail(SmartTableParam param)
        {
            // No user or agency lookup is made here: the smart-table parameters go to the service
            // exactly as bound, and this action adds no agency scope of its own.
            var result = await _deployService.GetDeployDetail(param);
            return Ok(result);
        }

        /// <summary>
        /// This action shares the Deploy.GetDeployDetail role rather than having one of its own.
        /// </summary>
        [HttpPost("GeocodeOrderAddresses")]
        [Authorize(Roles = "Deploy.GetDeployDetail")]
        public async Task<IActionResult> GeocodeOrderAddresses([FromBody] List<int> addressIds)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0) { return BadRequest("Không xác định được người dùng"); }

            // The address ids come from the JSON body unchecked; an empty list is forwarded as is,
            // together with the caller's id and name.
            var result = await _deployService.GeocodeOrderAddresses(addressIds, currentUser.UserId, currentUser.UserName);

            return Ok(result);
        }

        [HttpPost("ReorderOrders")]
        [Authorize(Roles = "Deploy.ReorderOrders")]
        public async Task<IActionResult> ReorderOrders([FromBody] Soldevel.BackEnd.Infrastructures.DTO.Models.DriverApp.ReorderModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // Unlike the other actions, a null user and a non-positive id get different 400
            // messages here.
            if (currentUser == null) return BadRequest("Không có người dùng");
            if (currentUser.UserId <= 0) return BadRequest("Không xác định được người dùng");

            // This is the only action that catches exceptions. Any failure from the service
            // becomes a 500 with a fixed message, and this action neither logs nor returns the
            // exception.
            try
            {
                var result = await _deployService.ReorderOrders(model, currentUser.UserId, currentUser.UserName);
                return Ok(result);
            }
            catch (Exception)
            {
                return StatusCode(500, "Đã xảy ra lỗi khi sắp xếp đơn hàng");
            }
        }

        /// <summary>
        /// Generic location action: the deploy type from the query is passed to the service in
        /// place of the fixed status lists used above. It shares the Deploy.GetDeployLocations
        /// role.
        /// </summary>
        [HttpGet("GetLocations")]
        [Authorize(Roles = "Deploy.GetDeployLocations")]
        public async Task<IActionResult> GetLocations([FromQuery] Lada.Framework.Data.Enums.DeployType deployType)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var deployLocations = await _deployService.GetDeployLocations(deployType, agencyId);
            return Ok(deployLocations);
        }

        [HttpPost("GetOrders")]
        [Authorize(Roles = "Deploy.GetDeployLocations")]
        public async Task<IActionResult> GetOrders([FromQuery] Lada.Framework.Data.Enums.DeployType deployType, SmartTableParam param)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
            {
                return BadRequest("Không xác định được người dùng");
            }
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var deploymentAgencyIds = await _agencyService.GetAgencyWithDescendantIdsAsync(agencyId);
            // Both the single agency id and its expanded list go to the service, and this action
            // writes nothing into the predicate itself. The two ids differ in scope, so for agency
            // 5 with children 7 and 9 the service gets 5 and [5, 7, 9].
            var result = await _deployService.GetDeployOrders(deployType, param, agencyId, deploymentAgencyIds);
            return Ok(result);
        }

        [HttpPost("Assign")]
        [Authorize(Roles = "Deploy.AssignPickup")]
        public async Task<IActionResult> Assign([FromQuery] Lada.Framework.Data.Enums.DeployType deployType, AssignModel model)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            // This generic assign checks the id up front instead of after stamping, and unlike the
            // older assign actions it does not require a user name.
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");
            // Roles are read from the database, as the role attributes are, and Founder passes.
            if (deployType == Lada.Framework.Data.Enums.DeployType.Delivery)
            {
                var roles = await _roleResolver.GetRolesAsync(currentUser.UserId);
                if (!roles.Contains("Founder") && !roles.Contains("Deploy.AssignDelivery"))
                    return Forbid();
            }
            // Stamping happens after the role check, so a forbidden request returns before the
            // model is touched.
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUserName = currentUser.UserName;
            var result = await _deployService.Assign(deployType, model);
            return Ok(result);
        }

        [HttpPost("SetOrderReturn")]
        [Authorize(Roles = "Deploy.AssignPickup")]
        public async Task<IActionResult> SetOrderReturn([FromBody] List<int> orderIds, [FromQuery] int? returnAgencyId = null)
        {
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null || currentUser.UserId <= 0)
                return BadRequest("Không xác định được người dùng");
            var agencyId = await _userService.GetAgencyIdByIdAsync(currentUser.UserId);
            var result = await _deployService.SetOrderReturn(orderIds, currentUser.UserId, currentUser.UserName, agencyId, returnAgencyId);
            return Ok(result);
        }

        [HttpGet("ReturnAgencies")]
        [Authorize(Roles = "Deploy.AssignPickup")]
        public async Task<IActionResult> GetReturnAgencies()
        {
            // The route is ReturnAgencies rather than the method name. With no user or agency
            // lookup, every caller holding the role makes the same argument-free service call.
            var result = await _deployService.GetReturnAgencyOptionsAsync();
            return Ok(result);
        }
    }
}
