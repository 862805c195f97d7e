/*
 * Serves customer-address endpoints under api/CustomerAddress for searching, creating, updating
 * coordinates, reading, deleting and suggesting, each behind a role check. Each action passes its
 * work to the injected ICustomerAddressService and wraps the service result in Ok. The search
 * actions first normalize the dynamic predicate object, and the source and destination variants
 * also pin its AddressType. Write actions take the caller from the claims principal through
 * UserHelper and return a 400 when no usable user is found.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CustomerAddressController : ControllerBase
    {
        /// <summary>
        /// Set once by dependency injection; the controller holds no other state, so all work goes
        /// through this service.
        /// </summary>
        private readonly ICustomerAddressService _customerAddressService;
        public CustomerAddressController(ICustomerAddressService customerAddressService)
        {
            _customerAddressService = customerAddressService;
        }

        [HttpPost("Search")]
        [Authorize(Roles = "CustomerAddress.Search")]
        public async Task<IActionResult> Search([FromBody] SmartTableParam param)
        {
            // When the client sends no predicate object, the search runs with no CustomerId
            // normalization.
            if (param.Search.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;
                // A null or non-positive CustomerId becomes 0, so both null and -5 are passed on
                // as 0. The property is read through dynamic binding, so the int cast is resolved
                // at run time.
                if (search.CustomerId == null || (int)search.CustomerId <= 0)
                    search.CustomerId = 0;
                // Writing the dynamic value back keeps the normalized filter on the parameter that
                // goes to the service.
                param.Search.PredicateObject = search;
            }
            var me = await _customerAddressService.Search(param);

            return Ok(me);
        }

        [HttpPost("SearchSource")]
        [Authorize(Roles = "CustomerAddress.SearchSource")]
        public async Task<IActionResult> SearchSource([FromBody] SmartTableParam param)
        {
            if (param.Search.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;
                if (search.CustomerId == null || (int)search.CustomerId <= 0)
                    search.CustomerId = 0;
                // This overrides any AddressType the client sent, so this endpoint asks only for
                // source addresses. With a null predicate object, no type is forced.
                search.AddressType = AddressType.Source;
                param.Search.PredicateObject = search;
            }

            var me = await _customerAddressService.Search(param);

            return Ok(me);
        }

        [HttpPost("SearchDest")]
        [Authorize(Roles = "CustomerAddress.SearchDest")]
        public async Task<IActionResult> SearchDest([FromBody] SmartTableParam param)
        {
            if (param.Search.PredicateObject != null)
            {
                dynamic search = param.Search.PredicateObject;
                if (search.CustomerId == null || (int)search.CustomerId <= 0)
                    search.CustomerId = 0;
                // Same as SearchSource, but the filter is pinned to destination addresses.
                search.AddressType = AddressType.Destination;
                param.Search.PredicateObject = search;
            }

            var me = await _customerAddressService.Search(param);

            return Ok(me);
        }

        [HttpPost("CreateDestAddress")]
        [Authorize(Roles = "CustomerAddress.CreateDestAddress")]
        public async Task<IActionResult> CreateDestAddress([FromBody] CustomerAddressModel customerAddressModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The type is forced to Destination first. CreateOrUpdate is then called as a plain
            // method, which reuses its customer, type and user checks.
            customerAddressModel.AddressType = AddressType.Destination;

            var result = await CreateOrUpdate(customerAddressModel);

            return result;
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "CustomerAddress.CreateOrUpdate")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] CustomerAddressModel customerAddressModel)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Customer and address type must be set before the user is stamped. A zero or negative
            // value ends the request with a 400 and a message.
            if (customerAddressModel.CustomerId <= 0)
                return BadRequest("Không xác định được khách hàng");
            if (customerAddressModel.AddressType <= 0)
                return BadRequest("Không xác định được loại địa chỉ");

            // The audit fields come from the authenticated principal and overwrite whatever the
            // body carried. They are checked after assignment, so a principal with no positive id
            // or no user name is rejected.
            var user = UserHelper.GetCurrentUser(User);
            customerAddressModel.UpdatedBy = user.UserId;
            customerAddressModel.UpdatedByUserName = user.UserName;

            if (customerAddressModel.UpdatedBy <= 0 || string.IsNullOrEmpty(customerAddressModel.UpdatedByUserName))
                return BadRequest("Không xác định được người dùng");

            var result = await _customerAddressService.CreateOrUpdate(customerAddressModel);

            return Ok(result);
        }


        [HttpPut("UpdateCoord")]
        [Authorize(Roles = "CustomerAddress.CreateOrUpdate")]
        public async Task<IActionResult> UpdateCoord([FromBody] UpdateCustomerAddressCoordModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var user = UserHelper.GetCurrentUser(User);
            // A user with a positive id is required before the coordinate model and that user are
            // handed to the service.
            if (user == null || user.UserId <= 0)
                return BadRequest("Không xác định được người dùng");
            var result = await _customerAddressService.UpdateCoord(model, user);
            return Ok(result);
        }


        [HttpGet("GetById")]
        [Authorize(Roles = "CustomerAddress.GetById")]
        public async Task<IActionResult> GetById(int id)
        {
            // The id comes from the query string. Whatever the service returns, including for an
            // unknown id, is wrapped in Ok.
            var result = await _customerAddressService.GetById(id);

            return Ok(result);
        }

        [HttpDelete("Delete")]
        [Authorize(Roles = "CustomerAddress.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            // The service receives the caller's user object along with the id to delete.
            var user = UserHelper.GetCurrentUser(User);
            if (user == null)
                return BadRequest("Không xác định được người dùng");
            var result = await _customerAddressService.Delete(id, user);

            return Ok(result);
        }

        [HttpGet("Suggest")]
        [Authorize(Roles = "CustomerAddress.Suggest")]
        public async Task<IActionResult> Suggest(string keyword, int customerId, int type)
        {
            // The type is cast straight from the query integer to AddressType and passed on with
            // the keyword and the customer id.
            var data = await _customerAddressService.Suggest(keyword, customerId, (AddressType)type);
            return Ok(data);
        }
    }
}
