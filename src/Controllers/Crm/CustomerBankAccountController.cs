/*
 * Serves a customer's bank accounts over HTTP under api/CustomerBankAccount: each action checks
 * its input, adds the signed-in user where a write needs one, and then calls the injected
 * ICustomerBankAccountService. The service result goes back as 200 OK. Ids of zero or below are
 * rejected with 400 Bad Request before any service call. Write actions get the caller from
 * UserHelper.GetCurrentUser and answer 400 when it returns null. The controller keeps no state
 * besides the service reference.
 */
using Soldevel.BackEnd.Infrastructures.Services.Crm;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Soldevel.BackEnd.Controllers.Crm
{
    /// <summary>
    /// The class-level [Authorize] requires an authenticated caller for every action. Each action's
    /// own role attribute is checked on top of that, so a caller needs both.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class CustomerBankAccountController : ControllerBase
    {
        /// <summary>
        /// Set once by dependency injection and used by every action. It is the only dependency, so
        /// all data access goes through this service.
        /// </summary>
        private readonly ICustomerBankAccountService _customerBankAccountService;

        public CustomerBankAccountController(ICustomerBankAccountService customerBankAccountService)
        {
            _customerBankAccountService = customerBankAccountService;
        }

        [HttpGet("GetByCustomerId/{customerId}")]
        [Authorize(Roles = "CustomerBankAccount.View")]
        public async Task<IActionResult> GetByCustomerId(int customerId)
        {
            // Customer ids start at 1, so 0 or any negative value is answered with 400 without
            // calling the service.
            if (customerId <= 0)
            {
                return BadRequest("ID khách hàng không hợp lệ");
            }

            var result = await _customerBankAccountService.GetByCustomerId(customerId);
            return Ok(result);
        }

        [HttpGet("GetDefaultByCustomerId/{customerId}")]
        [Authorize(Roles = "CustomerBankAccount.View")]
        public async Task<IActionResult> GetDefaultByCustomerId(int customerId)
        {
            if (customerId <= 0)
            {
                return BadRequest("ID khách hàng không hợp lệ");
            }

            var result = await _customerBankAccountService.GetDefaultByCustomerId(customerId);
            return Ok(result);
        }

        [HttpGet("{id}")]
        [Authorize(Roles = "CustomerBankAccount.View")]
        public async Task<IActionResult> GetById(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID tài khoản không hợp lệ");
            }

            var result = await _customerBankAccountService.GetById(id);
            // A result whose Id is 0 or below counts as not found and becomes 404 instead of an
            // empty 200.
            if (result.Id <= 0)
            {
                return NotFound("Không tìm thấy tài khoản ngân hàng");
            }
            return Ok(result);
        }

        [HttpPost("CreateOrUpdate")]
        [Authorize(Roles = "CustomerBankAccount.Create,CustomerBankAccount.Update")]
        public async Task<IActionResult> CreateOrUpdate([FromBody] Infrastructures.DTO.Models.Crm.CustomerBankAccountModel model)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The user is resolved before the model's own validation runs, so audit fields are
            // already filled when Validate is called.
            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }
            model.UpdatedBy = currentUser.UserId;
            model.UpdatedByUsername = currentUser.UserName;

            // Validate returns a collection of messages, and any entry fails the request. For
            // example, messages "A" and "B" reach the client as the single string "A; B".
            var validationErrors = model.Validate();
            if (validationErrors.Any())
            {
                return BadRequest(string.Join("; ", validationErrors));
            }

            var result = await _customerBankAccountService.CreateOrUpdate(model);
            return Ok(result);
        }

        [HttpDelete("{id}")]
        [Authorize(Roles = "CustomerBankAccount.Delete")]
        public async Task<IActionResult> Delete(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID tài khoản không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            // Unlike CreateOrUpdate, which copies the id and name onto the model, this passes the
            // whole current-user object to the service.
            var result = await _customerBankAccountService.Delete(id, currentUser);
            return Ok(result);
        }

        [HttpPut("SetDefault/{id}")]
        [Authorize(Roles = "CustomerBankAccount.Update")]
        public async Task<IActionResult> SetDefault(int id)
        {
            if (id <= 0)
            {
                return BadRequest("ID tài khoản không hợp lệ");
            }

            var currentUser = UserHelper.GetCurrentUser(User);
            if (currentUser == null)
            {
                return BadRequest("Không xác định được người dùng");
            }

            var result = await _customerBankAccountService.SetDefault(id, currentUser);
            return Ok(result);
        }

        [HttpPost("Search")]
        [Authorize(Roles = "CustomerBankAccount.View")]
        public async Task<IActionResult> Search([FromBody] Lada.Framework.DTO.SmartTable.SmartTableParam param)
        {
            // No checks are made here; paging, sorting and filtering in the SmartTable parameter
            // go to the service unchanged.
            var result = await _customerBankAccountService.Search(param);
            return Ok(result);
        }

        [HttpGet("Suggest")]
        [Authorize(Roles = "CustomerBankAccount.View")]
        public async Task<IActionResult> Suggest([FromQuery] int customerId, [FromQuery] string keyword = null)
        {
            if (customerId <= 0)
            {
                return BadRequest("ID khách hàng không hợp lệ");
            }

            // When keyword is omitted from the query string it stays null and is passed on as
            // null.
            var result = await _customerBankAccountService.Suggest(customerId, keyword);
            return Ok(result);
        }
    }
}
